// Stand-in for SharpRaven's event data types, written from the handler's calls: only the members
// it uses. RavenClient hands these on to the Sentry package.
using System;
using System.Collections.Generic;

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    public class SentryEvent
    {
        public string Message { get; private set; }
        public Exception Exception { get; private set; }
        public ErrorLevel Level { get; set; } = ErrorLevel.Error;
        public IDictionary<string, string> Extra { get; set; }

        public SentryEvent(string message)
        {
            Message = message;
        }

        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }
    }

    public class SentryUser
    {
        public string Username { get; private set; }

        public SentryUser(string username)
        {
            Username = username;
        }
    }

    public interface ISentryUserFactory
    {
        SentryUser Create();
    }
}
