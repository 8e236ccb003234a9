using System;
using JetBrains.Annotations;

namespace Melvezo
{
    /// <summary>
    /// Root of every message the Dispatcher routes; Filter holds the filter of the current dispatch.
    /// </summary>
    public abstract class MessageCore
    {
        public object Filter { get; set; }
    }

    public abstract class MessageBase : MessageCore
    {
        public bool Dispatch()
        {
            return GameSystem.Dispatch(this);
        }

        public bool Dispatch(object filter)
        {
            return GameSystem.Dispatch(this, filter);
        }
    }

    public abstract class SuccessMessageBase : MessageBase
    {
        public bool Success;

        public bool DispatchResult(bool success)
        {
            this.Success = success;
            return Dispatch();
        }
    }

    /// <summary>
    /// A handler answers by filling the query and setting Success.
    /// </summary>
    public abstract class QueryBase : MessageBase
    {
        public bool Success;
    }

    /// <summary>
    /// ReplyAs names the object whose [ReplyHandler]s receive the reply; without it the request itself is the filter.
    /// </summary>
    public abstract class RequestBase : MessageBase
    {
        public object ReplyAs;
    }

    [Flags]
    public enum RequestFlag
    {
        None = 0,
        Reply = 1 << 28,
        Success = 1 << 29,
        ChannelClosed = 1 << 30,
    }

    // Field markers of a request: sent with the request, filled by the reply, or both.
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class RequestAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ReplyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class RequestReplyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method), MeansImplicitUse(ImplicitUseKindFlags.Access)]
    public class RequestHandlerAttribute : HandlerAttribute
    {
        public RequestHandlerAttribute() : this(null, 3000) { }
        public RequestHandlerAttribute(object filter) : this(filter, 3000) { }
        public RequestHandlerAttribute(object filter, HandlerPriority priority) : this(filter, (int)priority) { }
        public RequestHandlerAttribute(object filter, int priority) : base(filter, DispatchDirection.Request, priority, ChoreScheme.MultipleManaged, false) { }
    }

    [AttributeUsage(AttributeTargets.Method), MeansImplicitUse(ImplicitUseKindFlags.Access)]
    public class ReplyHandlerAttribute : HandlerAttribute
    {
        public ReplyHandlerAttribute() : this(null, 3000) { }
        public ReplyHandlerAttribute(object filter) : this(filter, 3000) { }
        public ReplyHandlerAttribute(object filter, HandlerPriority priority) : this(filter, (int)priority) { }
        public ReplyHandlerAttribute(object filter, int priority) : base(filter, DispatchDirection.Reply, priority, ChoreScheme.MultipleManaged, false) { }
    }
}
