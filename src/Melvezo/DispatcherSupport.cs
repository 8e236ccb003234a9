using System;
using System.Collections;

namespace Melvezo
{
    /// <summary>
    /// Lower values run first; handlers of equal priority run in registration order.
    /// </summary>
    public enum HandlerPriority
    {
        VeryEarly,
        Early,
        Default = 3000,
        Late,
        VeryLate,
        Last,
    }

    /// <summary>
    /// How a chore handler treats a message arriving while its earlier chore still runs:
    /// Single drops it, SingleReboot restarts, Multiple runs side by side. Managed chores are
    /// cancelled when the handler is unregistered.
    /// </summary>
    public enum ChoreScheme
    {
        Single,
        SingleManaged,
        SingleReboot,
        SingleRebootManaged,
        Multiple,
        MultipleManaged,
    }

    public enum DispatchDirection
    {
        Both,
        Request,
        Reply,
    }

    public struct HandlerDesc
    {
        public int Priority;
        public ChoreScheme Scheme;
        public DispatchDirection Direction;
        public bool Debug;
        /// <summary>
        /// The handler is unregistered before its first call.
        /// </summary>
        public bool Once;

        public static HandlerDesc From(int priority, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            HandlerDesc desc;
            desc.Priority = priority;
            desc.Scheme = scheme;
            desc.Direction = direction;
            desc.Debug = false;
            desc.Once = once;
            return desc;
        }

        public static HandlerDesc From(HandlerPriority priority, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            return From((int)priority, scheme, direction, once);
        }
    }

    /// <summary>
    /// Marker filters of [Handler]: This becomes the registering object, Override the filter given to RegisterMethods.
    /// </summary>
    public enum Filter
    {
        This,
        Override,
    }

    public static class FrameworkOption
    {
        /// <summary>
        /// When on, the first thread that dispatches owns the Dispatcher and any other thread throws.
        /// </summary>
        public static bool CheckDispatcherThread;
    }

    public interface IDispatcherThreadHandler
    {
        void Handle(object msg);
    }

    public static class Cord
    {
        public static Dispatcher GetCurrentDispatcher()
        {
            return GameSystem.Dispatcher;
        }
    }

    public static class HandlerTypeStorage
    {
        /// <summary>
        /// Builds the handler types of T once, so they exist before the first registration needs them.
        /// </summary>
        public static void Prepare<T>() where T : MessageBase
        {
            new HandlerGroup<T>();
            new ActionDispatchHandler<T>();
            new ChainDispatchHandler<T>();
            new ChoreDispatchHandler<T>();
        }
    }

    public interface IArgCastedAction
    {
        Type DelegateType { get; }
        bool IsSetuped { get; }
        void Setup(object obj);
        void Invoke(object argToCast);
    }

    public interface IArgCastedAction<TArg1>
    {
        Type DelegateType { get; }
        bool IsSetuped { get; }
        void Setup(object obj);
        void Invoke(TArg1 arg1, object argToCast);
    }

    public interface IArgCastedAction<TArg1, TArg2>
    {
        Type DelegateType { get; }
        bool IsSetuped { get; }
        void Setup(object obj);
        void Invoke(TArg1 arg1, TArg2 arg2, object argToCast);
    }

    public interface IArgCastedFunc<TRet>
    {
        Type DelegateType { get; }
        bool IsSetuped { get; }
        void Setup(object obj);
        TRet Invoke(object argToCast);
    }

    public interface IArgCastedFunc<TArg1, TRet>
    {
        Type DelegateType { get; }
        bool IsSetuped { get; }
        void Setup(object obj);
        TRet Invoke(TArg1 arg1, object argToCast);
    }

    public interface IArgCastedFunc<TArg1, TArg2, TRet>
    {
        Type DelegateType { get; }
        bool IsSetuped { get; }
        void Setup(object obj);
        TRet Invoke(TArg1 arg1, TArg2 arg2, object argToCast);
    }
}
