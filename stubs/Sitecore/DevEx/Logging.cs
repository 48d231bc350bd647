// Stand-in for the host's serialization model library: operation results with leveled messages.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Sitecore.DevEx.Logging
{
    public class OperationMessage
    {
        public string Message { get; set; }
        public LogLevel LogLevel { get; set; }
        public EventId EventId { get; set; }
    }

    public class OperationResult
    {
        public OperationResult() : this(true)
        {
        }

        public OperationResult(string name) : this(true)
        {
            Name = name;
        }

        public OperationResult(bool success)
        {
            Success = success;
            Messages = new List<OperationMessage>();
        }

        public string Name { get; set; }
        // Folded when results are built or chained, so filtering messages later does not change it.
        public bool Success { get; private set; }
        public IList<OperationMessage> Messages { get; }

        // Adds the other result into this one: its messages, its failure, and its name if this has none.
        public OperationResult Chain(OperationResult other)
        {
            if (Name == null)
            {
                Name = other.Name;
            }

            Success = Success && other.Success;
            foreach (var message in other.Messages)
            {
                Messages.Add(message);
            }

            return this;
        }

        public OperationResult Chain(IEnumerable<OperationResult> others)
        {
            foreach (var other in others)
            {
                Chain(other);
            }

            return this;
        }

        public static OperationResult FromValidationError(string message)
        {
            return From(false, LogLevel.Error, default(EventId), message);
        }

        public static OperationResult FromValidationWarning(string message)
        {
            return From(true, LogLevel.Warning, default(EventId), message);
        }

        public static OperationResult FromException(Exception exception)
        {
            var message = exception.Message;
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                message += " ---> " + inner.Message;
            }

            return From(false, LogLevel.Error, default(EventId), message);
        }

        public static OperationResult FromVerboseSuccess(EventId eventId, string message)
        {
            return From(true, LogLevel.Debug, eventId, message);
        }

        public static OperationResult FromTraceSuccess(EventId eventId, string message)
        {
            return From(true, LogLevel.Trace, eventId, message);
        }

        private static OperationResult From(bool success, LogLevel level, EventId eventId, string message)
        {
            var result = new OperationResult(success);
            result.Messages.Add(new OperationMessage { LogLevel = level, Message = message, EventId = eventId });
            return result;
        }
    }
}
