/*
 * Carries an exception, its command text and its parameter values from a failed asynchronous or
 * bulk execution to handlers of the accessor's error events.
 */
using System;

namespace AlraVo
{
    public class DatabaseAccessorEventArgs : EventArgs
    {
        private Exception exception;
        private string commandText;
        /// <summary>
        /// Null for asynchronous non-query failures; for a failed bulk exec statement it holds the
        /// values dequeued for that statement.
        /// </summary>
        private object[] parameters;

        public Exception Exception { get { return exception; } }
        public string CommandText { get { return commandText; } }
        public object[] Parameters { get { return parameters; } }

        /// <summary>
        /// Internal, so only this assembly raises these; commandText is null when the bulk exec
        /// command could not be built.
        /// </summary>
        internal DatabaseAccessorEventArgs(Exception exception, string commandText, object[] parameters)
        {
            this.exception = exception;
            this.commandText = commandText;
            this.parameters = parameters;
        }
    }
}
