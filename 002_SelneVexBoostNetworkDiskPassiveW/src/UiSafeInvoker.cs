/*
 * Runs delegates on the dispatcher thread of the current WPF application, so that code on worker
 * threads can update controls. The ActionOnUI overloads call Dispatcher.Invoke, which blocks the
 * caller until the delegate has finished on the UI thread and passes its exceptions back.
 * BeginActionOnUI queues the delegate and returns at once. Every call needs Application.Current to
 * be set.
 */
using System;
using System.Windows;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// 可以安全操作界面控件的类型
    /// </summary>
    public class UiSafeInvoker : Window
    {
        public static void ActionOnUI(Action _action)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        _action();
                    }));
        }

        /// <summary>
        /// Returns before the delegate runs, so the caller cannot rely on its effects right away.
        /// Exceptions from it surface on the UI thread rather than here.
        /// </summary>
        public static void BeginActionOnUI(Action _action)
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        _action();
                    }));
        }

        /// <summary>
        /// The typed overloads capture their arguments in a closure and pass them to the delegate
        /// on the UI thread. They differ only in arity, from one to four arguments.
        /// </summary>
        public static void ActionOnUI<TArg>(Action<TArg> _action, TArg _arg)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        _action(_arg);
                    }));
        }

        public static void ActionOnUI<TArg, TArg1>(Action<TArg, TArg1> _action, TArg _arg, TArg1 _arg1)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        _action(_arg, _arg1);
                    }));
        }

        public static void ActionOnUI<TArg, TArg1, TArg2>(Action<TArg, TArg1, TArg2> _action, TArg _arg, TArg1 _arg1, TArg2 _arg2)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        _action(_arg, _arg1, _arg2);
                    }));
        }

        public static void ActionOnUI<TArg, TArg1, TArg2, TArg3>(Action<TArg, TArg1, TArg2, TArg3> _action,
            TArg _arg, TArg1 _arg1, TArg2 _arg2, TArg3 _arg3)
        {
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        _action(_arg, _arg1, _arg2, _arg3);
                    }));
        }
    }
}
