using System;

namespace SQLBackupMaster.Common.UI.Messages
{
    /// <summary>
    /// A named request from a view model to a view, with the callback the view runs once the
    /// request is met (for example with the value the user entered) and an optional Tag.
    /// </summary>
    public class NotificationMessageAction
    {
        private readonly Delegate callback;

        public NotificationMessageAction(string notification, Delegate callback, object tag = null)
        {
            Notification = notification;
            this.callback = callback;
            Tag = tag;
        }

        public NotificationMessageAction(string notification, Action<string> callback) : this(notification, (Delegate)callback)
        {
        }

        public string Notification { get; }

        public object Tag { get; }

        /// <summary>
        /// Runs the callback with the given values; missing ones are passed as null (a value
        /// type's default).
        /// </summary>
        public object ExecuteCallback(params object[] args)
        {
            if (callback == null)
                return null;
            Array.Resize(ref args, callback.Method.GetParameters().Length);
            return callback.DynamicInvoke(args);
        }
    }
}
