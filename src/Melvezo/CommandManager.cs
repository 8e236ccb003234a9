/*
 * Register walks an object's methods by reflection, from its own type up to but excluding object,
 * and records those carrying DevCommand, KeyBind or ClickBind. Key binds are polled each frame by
 * a hidden Hook MonoBehaviour, created on the first key bind. Click binds go through the partial
 * methods defined in the ClickBind part. Unregister drops one owner's entries and Cleanup drops
 * all of them and destroys the hook. Invoke runs only parameterless methods, on the owner or
 * statically.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Holds the [DevCommand] methods of the registered objects and runs their key and click binds.
    /// </summary>
    public partial class CommandManager
    {
        public bool UseKeyBind { get; set; }
        public bool UseClickBind { get; set; }

        private class Command
        {
            public object Owner;
            public MethodInfo Method;
            public string Group;
        }

        private readonly List<Command> commands = new List<Command>();
        private readonly List<KeyValuePair<KeyCode, Command>> keyBinds = new List<KeyValuePair<KeyCode, Command>>();
        private Hook hook;

        public void Register(object obj)
        {
            // A null or already registered owner is ignored, so registering twice does not double
            // every bind.
            if (obj == null || commands.Exists(c => c.Owner == obj))
            {
                return;
            }

            // DeclaredOnly combined with the base-type walk lists each method once, at the type
            // declaring it, including private methods of base classes.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = obj.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var method in type.GetMethods(flags))
                {
                    var dev = method.GetCustomAttribute<DevCommandAttribute>();
                    var keys = method.GetCustomAttributes<KeyBindAttribute>();
                    var clicks = method.GetCustomAttributes<ClickBindAttribute>();
                    var command = new Command { Owner = obj, Method = method, Group = dev != null ? dev.Group : null };
                    // Methods with only KeyBind or ClickBind, and no DevCommand, are still
                    // recorded, with a null Group.
                    var bound = dev != null;

                    foreach (var key in keys)
                    {
                        keyBinds.Add(new KeyValuePair<KeyCode, Command>(key.Key, command));
                        // The hook is only created once some key bind exists.
                        EnsureHook();
                        bound = true;
                    }
                    foreach (var click in clicks)
                    {
                        BindClick(command, click.Path);
                        bound = true;
                    }
                    if (bound)
                    {
                        commands.Add(command);
                    }
                }
            }
        }

        public void Unregister(object obj)
        {
            commands.RemoveAll(c => c.Owner == obj);
            // Key binds are matched through their command's owner.
            keyBinds.RemoveAll(b => b.Value.Owner == obj);
            UnbindClicks(obj);
        }

        public void Cleanup()
        {
            commands.Clear();
            keyBinds.Clear();
            UnbindClicks(null);
            if (hook != null)
            {
                // Manager is nulled first because Unity's Destroy is deferred; an Update landing
                // before destruction then does nothing.
                hook.Manager = null;
                UnityEngine.Object.Destroy(hook.gameObject);
                hook = null;
            }
        }

        partial void BindClick(Command command, string path);
        partial void UnbindClicks(object owner);

        private void Invoke(Command command)
        {
            // Parameters are checked at invoke time, not in Register, so such a method is logged
            // and skipped on every press.
            if (command.Method.GetParameters().Length > 0)
            {
                Debug.LogWarning("CommandManager: a bound command takes no arguments: " + command.Method.Name);
                return;
            }
            var target = command.Method.IsStatic ? null : command.Owner;
            // DoNotWrapExceptions lets a command's exception propagate as thrown instead of inside
            // a TargetInvocationException.
            command.Method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        private void UpdateKeyBinds()
        {
            if (UseKeyBind == false)
            {
                return;
            }

            // A copy is iterated so a command that registers or unregisters objects does not break
            // the loop.
            foreach (var bind in keyBinds.ToArray())
            {
                // GetKeyDown holds only on the frame of the press, so one press runs each bind
                // once; two binds on the same key both run.
                if (Input.GetKeyDown(bind.Key))
                {
                    Invoke(bind.Value);
                }
            }
        }

        private void EnsureHook()
        {
            if (hook != null)
            {
                return;
            }

            var go = new GameObject("CommandManager");
            // Kept across scene loads so key binds keep working until Cleanup.
            UnityEngine.Object.DontDestroyOnLoad(go);
            hook = go.AddComponent<Hook>();
            hook.Manager = this;
        }

        // Watches the bound keys each frame.
        private class Hook : MonoBehaviour
        {
            public CommandManager Manager;

            void Update()
            {
                if (Manager != null)
                {
                    Manager.UpdateKeyBinds();
                }
            }
        }
    }
}
