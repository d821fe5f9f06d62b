/*
 * Checks RTXAPI's install state, object lookup and event delivery with xUnit. xUnit builds a new
 * class instance per test, so each test starts with a fresh api and an empty received list.
 * Events() builds an event provider for api, and handlers subscribe through it. Record logs each
 * event as a string. The tests compare Call's return, the number of handlers reached, with the
 * logged strings.
 */
namespace RTXClient.Tests
{

    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Xunit;

    // Runs against the component stand-in of stubs/, which Mono loads as ole32.dll.
    public class RTXAPITests
    {
        private readonly RTXAPI api = new RTXAPI();
        private readonly List<string> received = new List<string>();

        /// <summary>
        /// Joins the event arguments with slashes; the expected "/7/hello" stands for lEvent 7 and
        /// property "hello" with an objectID that prints as nothing.
        /// </summary>
        private void Record(object objectID, int lEvent, object property)
        {
            received.Add(objectID + "/" + lEvent + "/" + property);
        }

        // What the .NET Framework runtime does for api.OnEvent += ..., and Mono does not.
        private _IRTXAPIEvents_Event Events()
        {
            ComEventInterfaceAttribute events = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(_IRTXAPIEvents_Event), typeof(ComEventInterfaceAttribute));
            // Every call creates a new provider bound to api, so a test that unsubscribes must
            // keep the provider it subscribed on.
            return (_IRTXAPIEvents_Event)Activator.CreateInstance(events.EventProvider, api);
        }

        [Fact]
        public void StartInstallInstallsTheComponent()
        {
            // Expects a freshly created RTXAPI to report not installed.
            Assert.False(api.IsInstalled());
            api.StartInstall();
            Assert.True(api.IsInstalled());
        }

        [Fact]
        public void GetObjectGivesAnObjectForAnId()
        {
            Assert.NotNull(api.GetObject("user1"));
        }

        [Fact]
        public void CallReachesASubscribedHandler()
        {
            // The provider is neither kept nor disposed, so the subscription stays for the rest of
            // the test.
            Events().OnEvent += Record;
            Assert.Equal(1, api.Call(7, "hello"));
            Assert.Equal(new[] { "/7/hello" }, received);
        }

        [Fact]
        public void UnsubscribingStopsEventsAndSubscribingAgainWorks()
        {
            _IRTXAPIEvents_Event events = Events();
            events.OnEvent += Record;
            events.OnEvent -= Record;
            // A result of 0 shows the removal took effect before the handler is added again.
            Assert.Equal(0, api.Call(1, "gone"));
            events.OnEvent += Record;
            Assert.Equal(1, api.Call(2, "again"));
            Assert.Equal(new[] { "/2/again" }, received);
        }

        [Fact]
        public void DisposingUnadvisesEverySink()
        {
            _IRTXAPIEvents_Event events = Events();
            events.OnEvent += Record;
            // Two sinks are subscribed, so Call returning 0 after Dispose shows that both were
            // removed.
            events.OnEvent += (objectID, lEvent, property) => { };
            ((IDisposable)events).Dispose();
            Assert.Equal(0, api.Call(1, "gone"));
            Assert.Empty(received);
        }

        [Fact]
        public void TheSameHandlerAddedTwiceIsCalledTwiceAndNeedsTwoRemovals()
        {
            _IRTXAPIEvents_Event events = Events();
            events.OnEvent += Record;
            events.OnEvent += Record;
            // The same delegate added twice counts as two subscriptions, and each removal takes
            // away only one.
            Assert.Equal(2, api.Call(1, "twice"));
            events.OnEvent -= Record;
            Assert.Equal(1, api.Call(2, "once"));
            events.OnEvent -= Record;
            Assert.Equal(0, api.Call(3, "none"));
            Assert.Equal(new[] { "/1/twice", "/1/twice", "/2/once" }, received);
        }

        [Fact]
        public void RemovingAHandlerThatWasNotAddedChangesNothing()
        {
            _IRTXAPIEvents_Event events = Events();
            events.OnEvent -= Record;
            events.OnEvent += Record;
            // A new lambda matches no added handler, so this removal leaves Record subscribed.
            events.OnEvent -= (objectID, lEvent, property) => { };
            Assert.Equal(1, api.Call(1, "kept"));
        }
    }
}
