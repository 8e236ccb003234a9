/*
 * Marks a method for Dispatcher.RegisterMethods and carries its registration settings: an optional
 * filter plus a HandlerDesc holding direction, priority, scheme and a debug flag. Every public
 * constructor chains to the protected one with DispatchDirection.Both and 3000 as the default
 * priority, so only a derived attribute can ask for the Request or Reply direction.
 */
using System;
using JetBrains.Annotations;

namespace Melvezo
{
    [AttributeUsage(AttributeTargets.Method)]
    [MeansImplicitUse(ImplicitUseKindFlags.Access)]
    public class HandlerAttribute : Attribute
    {
        public object         Filter { get; private set; }
        public HandlerDesc    Desc;
        public bool           HasThisFilter;
        public bool           HasOverrideFilter;

        public HandlerAttribute() : this(null, DispatchDirection.Both, 3000, ChoreScheme.MultipleManaged, false) { }
        public HandlerAttribute(object filter) : this(filter, DispatchDirection.Both, 3000, ChoreScheme.MultipleManaged, false) { }
        public HandlerAttribute(HandlerPriority priority) : this(null, DispatchDirection.Both, (int)priority, ChoreScheme.MultipleManaged, false) { }
        public HandlerAttribute(int priority) : this(null, DispatchDirection.Both, priority, ChoreScheme.MultipleManaged, false) { }
        public HandlerAttribute(ChoreScheme scheme) : this(null, DispatchDirection.Both, 3000, scheme, false) { }
        public HandlerAttribute(object filter, HandlerPriority priority) : this(filter, DispatchDirection.Both, (int)priority, ChoreScheme.MultipleManaged, false) { }
        public HandlerAttribute(object filter, int priority) : this(filter, DispatchDirection.Both, priority, ChoreScheme.MultipleManaged, false) { }
        public HandlerAttribute(object filter, ChoreScheme scheme) : this(filter, DispatchDirection.Both, 3000, scheme, false) { }
        public HandlerAttribute(HandlerPriority priority, ChoreScheme scheme) : this(null, DispatchDirection.Both, (int)priority, scheme, false) { }
        public HandlerAttribute(int priority, ChoreScheme scheme) : this(null, DispatchDirection.Both, priority, scheme, false) { }
        public HandlerAttribute(object filter, HandlerPriority priority, ChoreScheme scheme) : this(filter, DispatchDirection.Both, (int)priority, scheme, false) { }
        public HandlerAttribute(object filter, int priority, ChoreScheme scheme) : this(filter, DispatchDirection.Both, priority, scheme, false) {}
        public HandlerAttribute(object filter, int priority, ChoreScheme scheme, bool debug) : this(filter, DispatchDirection.Both, priority, scheme, debug) { }

        protected HandlerAttribute(object filter, DispatchDirection direction, int priority, ChoreScheme scheme, bool debug)
        {
            this.Filter = filter;
            // The marker values Filter.This and Filter.Override are recognised by Equals and
            // turned into flags. When registering, Dispatcher replaces such a filter with the
            // instance or class, or with the caller's override argument.
            this.HasThisFilter = filter != null && filter.Equals(Melvezo.Filter.This);
            this.HasOverrideFilter = filter != null && filter.Equals(Melvezo.Filter.Override);
            this.Desc.Direction = direction;
            this.Desc.Priority = priority;
            this.Desc.Scheme = scheme;
            this.Desc.Debug = debug;
        }
    }
}
