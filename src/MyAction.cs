/*
 * Helpers that run delegates with their exceptions caught and logged. RunAsync starts the delegate
 * asynchronously and returns at once. WrapEventCall calls it synchronously on the caller's thread.
 * In neither case does an exception thrown by the delegate reach the caller.
 */
using System;

namespace Distropine {
    public static class MyAction {
        private static readonly MyLogger log = new MyLogger(0m, null, typeof(MyAction));

        /// <summary>
        /// A null action is ignored. The delegate itself is passed as the async state, so the
        /// completion callback can call EndInvoke on it. EndInvoke rethrows any exception the
        /// action threw, and it is logged there.
        /// </summary>
        public static void RunAsync(Action a) {
            if (a == null) return;
            a.BeginInvoke(ar => {
                try {
                    ((Action)ar.AsyncState).EndInvoke(ar);
                } catch (Exception ex) {
                    log.ErrorException("Error in RunAsync.", ex);
                }
            }, a);
        }
        /// <summary>
        /// Same pattern as the parameterless overload, with the argument passed through
        /// BeginInvoke.
        /// </summary>
        public static void RunAsync<T>(Action<T> a, T param) {
            if (a == null) return;
            a.BeginInvoke(param, ar => {
                try {
                    ((Action<T>)ar.AsyncState).EndInvoke(ar);
                } catch (Exception ex) {
                    log.ErrorException("Error in RunAsync.", ex);
                }
            }, a);
        }
        /// <summary>
        /// Takes two arguments and otherwise works the same way.
        /// </summary>
        public static void RunAsync<T, U>(Action<T, U> a, T param, U param2) {
            if (a == null) return;
            a.BeginInvoke(param, param2, ar => {
                try {
                    ((Action<T, U>)ar.AsyncState).EndInvoke(ar);
                } catch (Exception ex) {
                    log.ErrorException("Error in RunAsync.", ex);
                }
            }, a);
        }
        /// <summary>
        /// Takes three arguments and otherwise works the same way.
        /// </summary>
        public static void RunAsync<T, U, V>(Action<T, U, V> a, T param, U param2, V param3) {
            if (a == null) return;
            a.BeginInvoke(param, param2, param3, ar => {
                try {
                    ((Action<T, U, V>)ar.AsyncState).EndInvoke(ar);
                } catch (Exception ex) {
                    log.ErrorException("Error in RunAsync.", ex);
                }
            }, a);
        }

        /// <summary>
        /// Runs on the caller's thread. A handler exception is logged as a warning naming the
        /// delegate and then swallowed. A null delegate only logs a warning.
        /// </summary>
        public static void WrapEventCall(Action eventToWrap) {
            if (eventToWrap != null) {
                try {
                    eventToWrap();
                } catch (Exception ex) {
                    log.WarningException("Error in handler of event [{0}]. Error will be ignored.", ex, eventToWrap);
                }
            } else {
                log.Warning("No event handler!");
            }
        }
        /// <summary>
        /// Same as the parameterless form, with the argument included in the warning text.
        /// </summary>
        public static void WrapEventCall<T>(Action<T> eventToWrap, T arg) {
            if (eventToWrap != null) {
                try {
                    eventToWrap(arg);
                } catch (Exception ex) {
                    log.WarningException("Error in handler of event [{0}] with arg [{1}].", ex, eventToWrap, arg);
                }
            } else {
                log.Warning("No event handler!");
            }
        }
        /// <summary>
        /// Same as the parameterless form, with both arguments included in the warning text.
        /// </summary>
        public static void WrapEventCall<T, U>(Action<T, U> eventToWrap, T arg1, U arg2) {
            if (eventToWrap != null) {
                try {
                    eventToWrap(arg1, arg2);
                } catch (Exception ex) {
                    log.WarningException("Error in handler of event [{0}] with args [{1}], [{2}].", ex, eventToWrap, arg1, arg2);
                }
            } else {
                log.Warning("No event handler!");
            }
        }
    }
}
