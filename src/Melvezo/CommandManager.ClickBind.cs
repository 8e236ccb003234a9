/*
 * Adds click binds to CommandManager. Each bind registers a handler with the dispatcher for a path
 * and is recorded with its owner, so it can later be removed per owner or all at once.
 */
using System;
using System.Collections.Generic;

namespace Melvezo
{
    public partial class CommandManager
    {
        private class ClickBinding
        {
            public object Owner;
            public string Path;
            public Dispatcher Dispatcher;
            public Action<UIAssistant.Clicked> Handler;
        }

        private readonly List<ClickBinding> clickBinds = new List<ClickBinding>();

        partial void BindClick(Command command, string path)
        {
            Action<UIAssistant.Clicked> handler = msg =>
            {
                // UseClickBind is read at click time, so switching it takes effect without
                // rebinding.
                if (UseClickBind)
                {
                    Invoke(command);
                }
            };
            // The dispatcher is stored in the record so unbinding reaches the same one.
            var dispatcher = GameSystem.Dispatcher;
            dispatcher.RegisterHandler(handler, path);
            clickBinds.Add(new ClickBinding { Owner = command.Owner, Path = path, Dispatcher = dispatcher, Handler = handler });
        }

        partial void UnbindClicks(object owner)
        {
            // Iterates a copy because matching records are removed from clickBinds inside the
            // loop.
            foreach (var bind in clickBinds.ToArray())
            {
                // A null owner matches every record; Cleanup uses this to drop all binds.
                if (owner == null || bind.Owner == owner)
                {
                    bind.Dispatcher.UnregisterHandler(bind.Handler, bind.Path);
                    clickBinds.Remove(bind);
                }
            }
        }
    }
}
