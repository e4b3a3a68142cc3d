// Stand-in for SharpRaven's client, written from the handler's calls: each Capture hands the
// event on to the Sentry package and sends it to the DSN before it returns.
using System;
using SharpRaven.Data;

namespace SharpRaven
{
    public class RavenClient
    {
        private readonly string dsn;
        private readonly ISentryUserFactory sentryUserFactory;

        /// <summary>
        /// The two factories in the middle are not used by the handler, which passes null.
        /// </summary>
        public RavenClient(string dsn, object jsonPacketFactory, object sentryRequestFactory, ISentryUserFactory sentryUserFactory)
        {
            this.dsn = dsn;
            this.sentryUserFactory = sentryUserFactory;
        }

        /// <summary>
        /// Sends the event and flushes, so an event captured just before the process ends still
        /// goes out. The user is read from the factory now, when the event is sent.
        /// </summary>
        public void Capture(Data.SentryEvent ev)
        {
            var sentryEvent = ev.Exception != null ? new Sentry.SentryEvent(ev.Exception) : new Sentry.SentryEvent { Message = ev.Message };
            sentryEvent.Level = (Sentry.SentryLevel)Enum.Parse(typeof(Sentry.SentryLevel), ev.Level.ToString());
            if (ev.Extra != null)
            {
                foreach (var entry in ev.Extra)
                {
                    sentryEvent.SetExtra(entry.Key, entry.Value);
                }
            }
            if (sentryUserFactory != null)
            {
                sentryEvent.User.Username = sentryUserFactory.Create().Username;
            }

            using (var client = new Sentry.SentryClient(new Sentry.SentryOptions { Dsn = dsn }))
            {
                client.CaptureEvent(sentryEvent);
                client.FlushAsync(TimeSpan.FromSeconds(10)).Wait();
            }
        }
    }
}
