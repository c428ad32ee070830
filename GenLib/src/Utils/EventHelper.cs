/*
 * Helpers for delegates. They raise an event so that handlers belonging to controls run on the
 * control's thread, and they clear event handlers found by reflection. EventFields finds the
 * fields behind an object's events, and both removal methods write the changed delegates back into
 * those fields.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace GenLib.Utils
{
    public static class EventHelper
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Calls each handler; one whose target is a control that needs Invoke runs on the
        /// control's thread.
        /// </summary>
        public static void InvokeOnMainThread(this EventHandler handler, object sender, EventArgs e)
        {
            if (handler == null)
            {
                return;
            }
            // Each handler is checked on its own, so one invocation list can mix handlers called
            // here with handlers marshalled to a control.
            foreach (EventHandler h in handler.GetInvocationList())
            {
                if (!InvokedOnControl(h, sender, e))
                {
                    h(sender, e);
                }
            }
        }

        public static void InvokeOnMainThread<T>(this EventHandler<T> handler, object sender, T e)
        {
            if (handler == null)
            {
                return;
            }
            foreach (EventHandler<T> h in handler.GetInvocationList())
            {
                if (!InvokedOnControl(h, sender, e))
                {
                    h(sender, e);
                }
            }
        }

        private static bool InvokedOnControl(Delegate handler, object sender, object e)
        {
            // Only handlers whose target is a Control needing Invoke are marshalled. Static
            // methods, which have no target, and methods of other objects run on the caller's
            // thread. Invoke waits until the control's thread has run the handler.
            Control control = handler.Target as Control;
            if (control == null || !control.InvokeRequired)
            {
                return false;
            }
            control.Invoke(handler, sender, e);
            return true;
        }

        /// <summary>
        /// Clears every event of the object.
        /// </summary>
        public static void RemoveAllEventHandlers(object obj)
        {
            foreach (FieldInfo field in EventFields(obj))
            {
                field.SetValue(obj, null);
            }
        }

        /// <summary>
        /// Removes from the source's events the handlers whose target is the subscriber.
        /// </summary>
        public static void RemoveAllEventHandlersdSubscribedBySubscriber(object source, object subscriber)
        {
            foreach (FieldInfo field in EventFields(source))
            {
                Delegate handlers = (Delegate)field.GetValue(source);
                if (handlers == null)
                {
                    continue;
                }
                // Loops over a snapshot and removes matches from the working delegate. For
                // handlers A, B, A where only A's target is the subscriber, only B is written
                // back. Targets are compared by reference, and a null subscriber matches handlers
                // of static methods.
                foreach (Delegate handler in handlers.GetInvocationList())
                {
                    if (handler.Target == subscriber)
                    {
                        handlers = Delegate.Remove(handlers, handler);
                    }
                }
                field.SetValue(source, handlers);
            }
        }

        private static System.Collections.Generic.IEnumerable<FieldInfo> EventFields(object obj)
        {
            // Walks up the base types because a private field is found only on the type that
            // declares it. A field counts only when that type has an event of the same name.
            for (Type type = obj.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(InstanceFields))
                {
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) && type.GetEvent(field.Name, InstanceFields) != null)
                    {
                        yield return field;
                    }
                }
            }
        }
    }
}
