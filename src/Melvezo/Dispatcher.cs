/*
 * Routes messages to handlers kept per exact message type. Every register call ends in DoRegister,
 * whether it is given a delegate, a MethodInfo or a whole class scanned for HandlerAttribute
 * methods. DoRegister creates one IHandlerGroup per type on first use and adds the handler with
 * its filter and a HandlerDesc. Dispatch, Query, Request and Reply all go through DoDispatch,
 * which stamps the filter on the message and hands it, with a direction, to the group for the
 * message's runtime type. Requests and replies are paired by filter: a reply handler is filed
 * under the request object (or its ReplyAs), and Reply dispatches with that same filter.
 * Reflection results are cached per class and per message type until Cleanup clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Melvezo
{
    public class Dispatcher
    {
        /// <summary>
        /// Managed id of the first thread that dispatched while
        /// FrameworkOption.CheckDispatcherThread was on; 0 means no owner has been recorded yet.
        /// </summary>
        private int accessThreadId;
        public Dispatcher() {}

        public void Initialize() {}

        /// <summary>
        /// Drops all cached group factories, all handler groups with their registrations, and all
        /// scanned classes. Handlers must be registered again afterwards, and Prepare&lt;T&gt; must
        /// be called again to restore its non-reflection factories.
        /// </summary>
        public void Cleanup() 
        {
            handlerCreators.Clear();
            typeToHandlers.Clear();
            classInfoes.Clear();
        }

        public bool Dispatch(MessageBase msg, object filter = null)
        {
            return DoDispatch(msg, filter, DispatchDirection.Both);
        }

        public bool Query(QueryBase query, object filter = null)
        {
            // Success is reset before dispatch and read back afterwards, so the answer comes from
            // what handlers wrote into the query, not from DoDispatch's consumed flag. With no
            // group for the query's type, the result is false.
            query.Success = false;
            DoDispatch(query, filter, DispatchDirection.Both);
            return query.Success;
        }

        public bool Request<T>(T req, Action<T> replyHandler, object filter = null) where T : RequestBase
        {
            // The reply handler is registered before the request goes out, as a one-shot
            // Reply-direction handler filtered on the request object itself. This way a Reply(req)
            // made synchronously inside a request handler already finds it, because Reply uses req
            // as the filter when ReplyAs is null.
            if(replyHandler != null)
                RegisterHandler(replyHandler, req, HandlerPriority.Default, DispatchDirection.Reply, true);

            bool success = DoDispatch(req, filter, DispatchDirection.Request);
            // When no handler consumed the request, the reply handler is removed so it does not
            // stay registered.
            if(!success && replyHandler != null) // if request has been failed
                UnregisterHandler(replyHandler, req, HandlerPriority.Default, DispatchDirection.Both); // unregister reply handler

            return success;
        }

        public bool RequestWithHandler(RequestBase req, object replyHandler, object filter = null)
        {
            // Untyped form of Request<T>: the reply handler object is filed under the request's
            // runtime type rather than under a generic argument.
            Type reqType = req.GetType();
            if(replyHandler != null)
                Register(reqType, replyHandler, req, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Reply, true);

            bool success = DoDispatch(req, filter, DispatchDirection.Request);
            if(!success && replyHandler != null) // if request has been failed
                Unregister(reqType, replyHandler, req, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Reply); // unregister reply handler

            return success;
        }

        public bool Request(RequestBase req, object replyAs, object filter = null)
        {
            // No handler is registered here; storing replyAs makes Reply dispatch with replyAs as
            // the filter instead of req. Passing an object whose Reply-direction methods were
            // added by RegisterMethods without an explicit filter routes the reply to them,
            // because DoRegisterMethods files such methods under that object.
            req.ReplyAs = replyAs;

            return DoDispatch(req, filter, DispatchDirection.Request);
        }

        public bool Reply(RequestBase req)
        {
            // Sends the same request object back in the Reply direction. It filters on ReplyAs
            // when that is set and on the request otherwise, which matches the filters used by the
            // Request overloads.
            object filter = (req.ReplyAs != null) ? req.ReplyAs : req;
            return DoDispatch(req, filter, DispatchDirection.Reply);
        }

        public bool CancelReplyHandler<T>(T req, Action<T> replyHandler) where T : RequestBase
        {
            // Uses the same filter choice as Reply, so with ReplyAs null it targets a handler
            // registered by Request<T>.
            object filter = (req.ReplyAs != null) ? req.ReplyAs : req;
            return UnregisterHandler(replyHandler, filter, HandlerPriority.Default, DispatchDirection.Both);
        }

        public bool CancelReplyHandler<T>(T req) where T : RequestBase
        {
            object filter = (req.ReplyAs != null) ? req.ReplyAs : req;
            // The group is looked up by the compile-time T, so T has to be the type the reply
            // handlers were registered under. Every handler in that group carrying the reply
            // filter is removed.
            IHandlerGroup group = typeToHandlers.GetOrDefault(typeof(T));
            if(group == null)
                return false;

            return group.UnregisterAllByFilter(filter);
        }

        public bool Register(Type type, object handler, object filter, HandlerPriority priority = HandlerPriority.Default, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            // Each public register overload folds its arguments into a HandlerDesc and ends in
            // DoRegister. The Action, Func<T,bool> and Func<T,IEnumerator> forms match the three
            // delegate shapes CreateHandler builds. Only the chore forms and the Type-based forms
            // let the caller pick a ChoreScheme.
            return DoRegister(type, handler, filter, HandlerDesc.From(priority, scheme, direction, once));
        }

        public bool Register(Type type, object handler, object filter, HandlerDesc desc)
        {
            return DoRegister(type, handler, filter, desc);
        }

        public bool RegisterHandler<T>(Action<T> handler, object filter = null, HandlerPriority priority = HandlerPriority.Default, DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            return DoRegister(typeof(T), handler, filter, HandlerDesc.From(priority, ChoreScheme.MultipleManaged, direction, once));
        }

        public bool RegisterHandler<T>(Action<T> handler, object filter, HandlerDesc desc)
        {
            return DoRegister(typeof(T), handler, filter, desc);
        }

        public bool RegisterChainHandler<T>(Func<T, bool> handler, object filter = null, HandlerPriority priority = HandlerPriority.Default, DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            return DoRegister(typeof(T), handler, filter, HandlerDesc.From(priority, ChoreScheme.MultipleManaged, direction, once));
        }

        public bool RegisterChainHandler<T>(Func<T, bool> handler, object filter, HandlerDesc desc)
        {
            return DoRegister(typeof(T), handler, filter, desc);
        }

        public bool RegisterChoreHandler<T>(Func<T, IEnumerator> handler, object filter = null, HandlerPriority priority = HandlerPriority.Default, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            return DoRegister(typeof(T), handler, filter, HandlerDesc.From(priority, scheme, direction, once));
        }

        public bool RegisterChoreHandler<T>(Func<T, IEnumerator> handler, object filter, HandlerDesc desc)
        {
            return DoRegister(typeof(T), handler, filter, desc);
        }

        public bool Register(object obj, MethodInfo methodInfo, object filter, int priority = 3000, ChoreScheme scheme = ChoreScheme.MultipleManaged, 
            DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            // The handler is keyed by the message type, its first parameter. A null result from
            // CreateHandler, for extra parameters or a wrong return type, is passed on unchecked.
            object handler = CreateHandler(obj, methodInfo);
            return DoRegister(methodInfo.GetParameters()[0].ParameterType, handler, filter, HandlerDesc.From(priority, scheme, direction, once));
        }

        public void RegisterMethods(object obj, object overrideFilter = null)
        {
            // Registers the instance handler methods of obj's runtime class and its bases; static
            // handler methods are skipped on this path and need the Type-based overloads, which
            // pass a null object.
            DoRegisterMethods(obj, obj.GetType(), overrideFilter);
        }

        public void RegisterMethods<T>(object overrideFilter = null)
        {
            DoRegisterMethods(null, typeof(T), overrideFilter);
        }

        public void RegisterMethods(Type type, object overrideFilter = null)
        {
            DoRegisterMethods(null, type, overrideFilter);
        }

        public bool Unregister(Type type, object handler, object filter, HandlerPriority priority = HandlerPriority.Default, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both)
        {
            // Unregister overloads always build the desc with once set to false.
            return DoUnregister(type, handler, filter, HandlerDesc.From(priority, scheme, direction, false));
        }

        public bool Unregister(Type type, object handler, object filter, HandlerDesc desc)
        {
            return DoUnregister(type, handler, filter, desc);
        }

        public bool UnregisterHandler<T>(Action<T> handler, object filter = null, HandlerPriority priority = HandlerPriority.Default, DispatchDirection direction = DispatchDirection.Both)
        {
            return DoUnregister(typeof(T), handler, filter, HandlerDesc.From(priority, ChoreScheme.MultipleManaged, direction, false));
        }

        public bool UnregisterHandler<T>(Action<T> handler, object filter, HandlerDesc desc)
        {
            return DoUnregister(typeof(T), handler, filter, desc);
        }

        public bool UnregisterChainHandler<T>(Func<T, bool> handler, object filter = null, HandlerPriority priority = HandlerPriority.Default, DispatchDirection direction = DispatchDirection.Both)
        {
            return DoUnregister(typeof(T), handler, filter, HandlerDesc.From(priority, ChoreScheme.MultipleManaged, direction, false));
        }

        public bool UnregisterChainHandler<T>(Func<T, bool> handler, object filter, HandlerDesc desc)
        { 
            return DoUnregister(typeof(T), handler, filter, desc);
        }

        public bool UnregisterChoreHandler<T>(Func<T, IEnumerator> handler, object filter = null, HandlerPriority priority = HandlerPriority.Default, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both)
        {
            return DoUnregister(typeof(T), handler, filter, HandlerDesc.From(priority, scheme, direction, false));
        }

        public bool UnregisterChoreHandler<T>(Func<T, IEnumerator> handler, object filter, HandlerDesc desc)
        {
            return DoUnregister(typeof(T), handler, filter, desc);
        }

        public bool Unregister(object obj, MethodInfo methodInfo, object filter, int priority = 3000, ChoreScheme scheme = ChoreScheme.MultipleManaged, 
            DispatchDirection direction = DispatchDirection.Both)
        {
            // A new delegate instance is built here; .NET delegates with the same target and
            // method compare equal, so it can stand for the one made at registration.
            object handler = CreateHandler(obj, methodInfo);
            return DoUnregister(methodInfo.GetParameters()[0].ParameterType, handler, filter, HandlerDesc.From(priority, scheme, direction, false));
        }

        public void UnregisterMethods(object obj, object overrideFilter = null)
        {
            DoUnregisterMethods(obj, obj.GetType(), overrideFilter);
        }

        public void UnregisterMethods<T>(object overrideFilter = null)
        {
            DoUnregisterMethods(null, typeof(T), overrideFilter);
        }

        public void UnregisterMethods(Type type, object overrideFilter = null)
        {
            DoUnregisterMethods(null, type, overrideFilter);
        }

        public static object CreateHandler(object obj, MethodInfo methodInfo)
        {
            // Chooses the delegate type from the return type, where M is the single parameter's
            // type: bool gives Func<M,bool>, IEnumerator gives Func<M,IEnumerator>, and void gives
            // Action<M>. For example, void OnHit(HitMsg m) becomes Action<HitMsg>. A method with
            // more or fewer than one parameter, or with any other return type, yields null. A
            // failed bind also yields null, since throwOnBindFailure is false.
            var returnType = methodInfo.ReturnType;
            var parameters = methodInfo.GetParameters();
            if(parameters.Length != 1)
                return null;
            var msgType = parameters[0].ParameterType;
            if(returnType == typeof(bool))
            {
                var type = typeof(Func<,>).MakeGenericType(msgType, typeof(bool));
                // A null obj binds a static method; otherwise the delegate is bound to obj.
                if(obj == null)
                    return Delegate.CreateDelegate(type, methodInfo, false);
                else
                    return Delegate.CreateDelegate(type, obj, methodInfo, false);
            }
            else if(methodInfo.ReturnType == typeof(IEnumerator))
            {
                var type = typeof(Func<,>).MakeGenericType(new Type[] { msgType, typeof(IEnumerator) });
                if(obj == null)
                    return Delegate.CreateDelegate(type, methodInfo, false);
                else
                    return Delegate.CreateDelegate(type, obj, methodInfo, false);
            }
            else if(methodInfo.ReturnType == typeof(void))
            {
                var type = typeof(Action<>).MakeGenericType(new Type[] { msgType });
                if(obj == null)
                    return Delegate.CreateDelegate(type, methodInfo, false);
                else
                    return Delegate.CreateDelegate(type, obj, methodInfo, false);
            }
            return null;
        }

        /// <summary>
        /// Per message type, a factory for its HandlerGroup. Prepare&lt;T&gt; stores one that
        /// constructs directly, and CreateHandlerGroup stores one that uses a reflected
        /// constructor; whichever is stored first is kept.
        /// </summary>
        private Dictionary<Type, Func<IHandlerGroup>> handlerCreators = new Dictionary<Type, Func<IHandlerGroup>>();
        /// <summary>
        /// One handler group per exact message type; a group is created on the first registration
        /// for that type and stays after its handlers are removed.
        /// </summary>
        private Dictionary<Type, IHandlerGroup> typeToHandlers = new Dictionary<Type, IHandlerGroup>();
        /// <summary>
        /// Scanned handler methods per class, built once by CreateClassInfo and reused by every
        /// later register and unregister of that class.
        /// </summary>
        private Dictionary<Type, ClassInfo>     classInfoes    = new Dictionary<Type, ClassInfo>();     // Attribute processor

        // prepare pre-generic-jitting
        public void Prepare<T>() where T : MessageBase
        {
            Type type = typeof(T);
            // Adds a factory only when none exists, so a reflection-based one made earlier by
            // CreateHandlerGroup is kept, and a group already in typeToHandlers is left as it is.
            var creator = handlerCreators.GetOrDefault(type);
            if(creator == null) {
                creator = () => new HandlerGroup<T>();
                handlerCreators.Add(type, creator);
            }
            HandlerTypeStorage.Prepare<T>();
        }

        public void DumpDispatchStack()
        {
        }

        public void DumpAllHandlers()
        {
            Debug.Log("Dispatcher.DumpAllHandlers(): TypeCount: " + typeToHandlers.Count);
            foreach(var iter in typeToHandlers) {
                Debug.Log("  Type: " + iter.Key.Name);
                iter.Value.Dump();
            }
        }

        public void DumpHandler(Type type, object filter = null)
        {
            Debug.Log("Dispatcher.DumpHandler(): " + type.Name);
            IHandlerGroup group = typeToHandlers.GetOrDefault(type);
            // With no group for the type, only the header line is logged.
            group?.Dump(filter);
        }
        
        private bool DoDispatch(MessageCore msg, object filter, DispatchDirection direction)
        {
            CheckAcessThread();

            // The filter is stored on the message before the group lookup, so it is set even when
            // nothing handles the message.
            msg.Filter = filter;
            // Lookup is by exact runtime type, so a handler registered for a base message type is
            // not found here for a derived message.
            IHandlerGroup group = typeToHandlers.GetOrDefault(msg.GetType());
            if(group != null)
            {
                bool consumed = group.Handle(msg, direction);

                return consumed;
            }

            return false;
        }

        private void CheckAcessThread()
        {
            // With the option on, the first thread to dispatch becomes the only one allowed, and a
            // dispatch from any other thread throws. Register and unregister calls do not go
            // through this check.
            if (!FrameworkOption.CheckDispatcherThread)
                return;
            if (accessThreadId == 0)
                accessThreadId = Thread.CurrentThread.ManagedThreadId;   
            else if (accessThreadId != Thread.CurrentThread.ManagedThreadId)
                throw new Exception("Multiple threads accessed Dispatcher: " + accessThreadId + " / " + Thread.CurrentThread.ManagedThreadId);
        }

        private bool DoRegister(Type type, object handler, object filter, HandlerDesc desc)
        {
            // The group for a type is created lazily by the first registration, using the cached
            // or reflected factory.
            IHandlerGroup group = typeToHandlers.GetOrDefault(type);
            if(group == null) {
                group = CreateHandlerGroup(type);
                typeToHandlers.Add(type, group);
            }

            bool ret = group.Register(handler, filter, desc);

            return ret;
        }

        private bool IsRegistered(Type type, object handler, object filter, HandlerDesc desc)
        {
            IHandlerGroup group = typeToHandlers.GetOrDefault(type);
            if(group == null)
                return false;

            return group.IsRegistered(handler, filter, desc);
        }

        private ClassInfo CreateClassInfo(Type type)
        {
            var classInfo = new ClassInfo();
            classInfo.Type = type;

            Type processType = type;
            const BindingFlags bindingFlags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
            // Walks from the given class up through its base classes, stopping before object.
            // DeclaredOnly makes each level report only its own methods, so a derived class's
            // methods are seen before its base's.
            while(processType != typeof(object))
            {
                foreach(MethodInfo info in processType.GetMethods(bindingFlags))
                {
                    HandlerAttribute attr = RetrieveAttribute(info);
                    if(attr == null)
                        continue;
                    if(info.GetAttribute<FSMAttribute>(false) != null) // Exclude FSMAttribute
                        continue;
                    Type msgType = ParseMessageType(info, attr);
                    if(msgType == null)
                        continue;
                    // Skips a base declaration already covered by a virtual method of the same
                    // name and message type found lower down. For example, with Derived overriding
                    // virtual OnHit(HitMsg) from Base, only Derived's OnHit is recorded, so the
                    // handler is registered once rather than twice.
                    if(IsOverrided(classInfo.Handlers, info.Name, msgType))
                        continue;

                    HandlerInfo hinfo = new HandlerInfo();
                    hinfo.MethodInfo = info;
                    hinfo.Attribute = attr;
                    hinfo.MessageType = msgType;
                    classInfo.Handlers.Add(hinfo);
                }
                processType = processType.BaseType;
            }
            // Add throws for a type already present, so callers reach this only after a cache
            // miss.
            classInfoes.Add(classInfo.Type, classInfo);
            return classInfo;
        }
        
        private bool IsOverrided(List<HandlerInfo> handlerInfoes, string methodName, Type messageType) 
        {
            for(int i = 0; i < handlerInfoes.Count; i++) {
                HandlerInfo info = handlerInfoes[i];
                // The test is on the recorded method: a non-virtual method with the same name and
                // message type hiding a base one does not suppress it, so both are recorded.
                if(info.MethodInfo.Name == methodName && info.MessageType == messageType && info.MethodInfo.IsVirtual)
                    return true;
            }
            return false;
        }

        private class HandlerInfo
        {
            public MethodInfo MethodInfo;
            public Type MessageType;
            public HandlerAttribute Attribute;
        }

        private class ClassInfo
        {
            public Type Type;
            public List<HandlerInfo> Handlers = new List<HandlerInfo>();
        }

        private HandlerAttribute RetrieveAttribute(MethodInfo info) 
        {
            // Looks up the attribute with false first and, only when nothing is found, again with
            // true.
            var attr = info.GetAttribute<HandlerAttribute>(false);
            if(attr == null)
                attr = info.GetAttribute<HandlerAttribute>(true);
            return attr;
        }

        private Type ParseMessageType(MethodInfo methodInfo, HandlerAttribute attr)
        {
            ParameterInfo[] paramInfoes = methodInfo.GetParameters();
            if(paramInfoes.Length != 1) {
                Debug.LogError("Dispatcher.ParseMessageType(): Only 1 Parameter Required: " + methodInfo.DumpString());
                return null;
            }

            Type msgType = paramInfoes[0].ParameterType;
            // IsSubclassOf is strict, so a parameter typed as MessageCore itself is rejected, as
            // are unrelated types.
            if(!msgType.IsSubclassOf(typeof(MessageCore))) {
                Debug.LogError("Dispatcher.ParseMessageType(): All Messages should be inherited from MessageCore: " + methodInfo.DumpString());
                return null;
            }

            // Request and Reply handlers must take a RequestBase subclass. Each rejection is
            // logged, and that method is left out of the class info.
            if(attr.Desc.Direction == DispatchDirection.Request || attr.Desc.Direction == DispatchDirection.Reply) {
                if(!msgType.IsSubclassOf(typeof(RequestBase))) {
                    Debug.LogError("Dispatcher.ParseMessageType(): Request/Reply requires RequestBase type: " + methodInfo.DumpString());
                    return null;
                }
            }

            return msgType;
        }

        private IHandlerGroup CreateHandlerGroup(Type type)
        {
            var creator = handlerCreators.GetOrDefault(type);
            if(creator == null) {
                // Without a prepared factory, HandlerGroup<type> is built through its
                // parameterless constructor found by reflection. The lambda holding that
                // constructor is cached, so the reflection lookup happens once per type.
                var handlerType = typeof(HandlerGroup<>).MakeGenericType(type);
                var constructorInfo = handlerType.GetConstructor(TypeEx.ZERO_TYPE_ARRAY);
                creator = () => constructorInfo.Invoke(null) as IHandlerGroup;
                handlerCreators.Add(type, creator);
            }
            return creator();
        }
        
        private object CreateHandler(object obj, HandlerInfo info)
        {
            var returnType = info.MethodInfo.ReturnType;
            // Unlike the static CreateHandler, any return type other than bool or IEnumerator
            // falls through to Action<M>. CreateDelegate then returns null for a non-void method
            // such as int OnHit(HitMsg), which DoRegisterMethods logs as an invalid signature.
            if(returnType == typeof(bool)) {
                var type = typeof(Func<,>).MakeGenericType(info.MessageType, typeof(bool));
                if(obj == null)
                    return Delegate.CreateDelegate(type, info.MethodInfo, false);
                else
                    return Delegate.CreateDelegate(type, obj, info.MethodInfo, false);
            }
            else if(returnType == typeof(IEnumerator)) {
                var type = typeof(Func<,>).MakeGenericType(info.MessageType, typeof(IEnumerator));
                if(obj == null)
                    return Delegate.CreateDelegate(type, info.MethodInfo, false);
                else
                    return Delegate.CreateDelegate(type, obj, info.MethodInfo, false);
            }
            else {
                var type = typeof(Action<>).MakeGenericType(info.MessageType);
                if(obj == null)
                    return Delegate.CreateDelegate(type, info.MethodInfo, false);
                else
                    return Delegate.CreateDelegate(type, obj, info.MethodInfo, false);
            }
        }
        
        private bool DoUnregister(Type type, object handler, object filter, HandlerDesc desc)
        {
            IHandlerGroup group = typeToHandlers.GetOrDefault(type);
            if(group == null)
                return false;
            
            bool ret = group.Unregister(handler, filter, desc);

            return ret;
        }

        private void DoRegisterMethods(object obj, Type type, object overrideFilter)
        {
            // A null obj registers only the class's static handler methods, and an instance
            // registers only its instance methods.
            bool static_ = (obj == null);

            ClassInfo info = classInfoes.GetOrDefault(type); 
            if(info == null) // 지금쯤은 정보가 없을 수 있다
                info = CreateClassInfo(type);

            for(int i = 0; i < info.Handlers.Count; i++)
            {
                HandlerInfo hinfo = info.Handlers[i];
                if(static_ != hinfo.MethodInfo.IsStatic)
                    continue;
                
                object handler = CreateHandler(obj, hinfo);
                if(handler == null) {
                    Debug.LogError("Dispatcher.RegisterMethods(): Signature Invalid: " + hinfo.MethodInfo.DumpString());
                    continue;
                }

                bool replyDirection = hinfo.Attribute.Desc.Direction == DispatchDirection.Reply;
                // Filter resolution, with later rules winning: start from the attribute's filter.
                // A Reply handler without one gets the instance, or the class for static methods,
                // and Filter.This gets the same. Filter.Override gets the caller's overrideFilter,
                // even when that argument is null.
                var filter = hinfo.Attribute.Filter;
                if(replyDirection && filter == null)
                    filter = obj ?? info.Type;
                if(hinfo.Attribute.HasThisFilter)
                    filter = obj ?? info.Type;
                if(hinfo.Attribute.HasOverrideFilter)
                    filter = overrideFilter;

                // Static handlers are checked first, so registering a class's statics a second
                // time adds nothing; instance handlers go straight to the group, whose result
                // decides success.
                if(static_ && IsRegistered(hinfo.MessageType, handler, filter, hinfo.Attribute.Desc))
                    continue;

                if(!DoRegister(hinfo.MessageType, handler, filter, hinfo.Attribute.Desc)) {
                    Debug.LogError("Dispatcher.RegisterMethods(): Register Failed: " + hinfo.MethodInfo.DumpString());
                }
                // The debug log is written after the attempt, whether or not registration
                // succeeded.
                if(hinfo.Attribute.Desc.Debug) {
                    Debug.Log("Dispatcher.RegisterMethods(): Registered: " + hinfo.MethodInfo.DumpString() + " / " + hinfo.Attribute.Desc.Priority);
                }
            }
        }

        private void DoUnregisterMethods(object obj, Type type, object overrideFilter)
        {
            bool static_ = (obj == null);

            // Depends on the class info cached by an earlier RegisterMethods for the same type;
            // without it, nothing is removed.
            ClassInfo info = classInfoes.GetOrDefault(type);
            if(info == null) {
                Debug.LogError("Dispatcher.UnregisterMethods(): This type have never registered: " + type);
                return;
            }

            for(int i = 0; i < info.Handlers.Count; i++)
            {
                HandlerInfo hinfo = info.Handlers[i];
                if(static_ != hinfo.MethodInfo.IsStatic)
                    continue;
                
                object handler = CreateHandler(obj, hinfo);
                // A method whose delegate cannot be built was already logged when registration was
                // attempted, so it is skipped silently here.
                if(handler == null)
                    continue;

                bool replyDirection = hinfo.Attribute.Desc.Direction == DispatchDirection.Reply;
                // The filter has to resolve exactly as in DoRegisterMethods, with the same
                // overrideFilter passed, or the group is asked for an entry filed under a
                // different filter.
                var filter = hinfo.Attribute.Filter;
                if(replyDirection && filter == null)
                    filter = obj ?? info.Type;
                if(hinfo.Attribute.HasThisFilter)
                    filter = obj ?? info.Type;
                if(hinfo.Attribute.HasOverrideFilter)
                    filter = overrideFilter;

                if(!DoUnregister(hinfo.MessageType, handler, filter, hinfo.Attribute.Desc)) {
                    Debug.LogError("Dispatcher.UnregisterMethods(): Unregister Failed: " + hinfo.MethodInfo.DumpString());
                }
            }
        }
    }
}
