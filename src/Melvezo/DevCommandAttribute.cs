using System;
using JetBrains.Annotations;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// A development command of the given group; registered with the CommandManager with its owner.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    [MeansImplicitUse]
    public class DevCommandAttribute : Attribute
    {
        public string Group { get; private set; }

        public DevCommandAttribute(string group)
        {
            Group = group;
        }
    }

    /// <summary>
    /// Runs the method when the key goes down, while CommandManager.UseKeyBind is on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    [MeansImplicitUse]
    public class KeyBindAttribute : Attribute
    {
        public KeyCode Key { get; private set; }

        public KeyBindAttribute(KeyCode key)
        {
            Key = key;
        }
    }

    /// <summary>
    /// Runs the method on UIAssistant.Clicked of the path ("Panel/Button"), while
    /// CommandManager.UseClickBind is on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    [MeansImplicitUse]
    public class ClickBindAttribute : Attribute
    {
        public string Path { get; private set; }

        public ClickBindAttribute(string path)
        {
            Path = path;
        }
    }
}
