/*
 * Modules are the parts GameSystem drives each frame, and this file gives them the Dispatch
 * helpers and the field injection they rely on. Injector uses reflection to find fields marked
 * [Injection] or [SceneObject] on the type and every base class, and caches the two field lists
 * per runtime type. InjectModules fills module fields from GameSystem.FindModule, and InjectLate
 * fills fields still empty once a module arrives later. InjectSceneObjects resolves
 * slash-separated scene paths into GameObjects, Transforms or components.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Annotations;
using UnityEngine;

namespace Melvezo
{
    public enum ModulePriority
    {
        Early,
        Default,
    }

    public interface IModule
    {
        void OnRegistered();
        void OnUnregistering();
        void Update();
        void FixedUpdate();
        void LastUpdate();
    }

    /// <summary>
    /// A game system part driven by GameSystem each frame. On registration its [Injection] and
    /// [SceneObject] fields are filled and its [Handler] methods registered, then OnRegistered runs.
    /// </summary>
    public abstract class Module : IModule
    {
        public virtual void OnRegistered() { }
        public virtual void OnUnregistering() { }
        public virtual void Update() { }
        public virtual void FixedUpdate() { }
        public virtual void LastUpdate() { }

        /// <summary>
        /// Returns whatever GameSystem.Dispatch returns; with no filter the message is dispatched
        /// with a null filter.
        /// </summary>
        public bool Dispatch<T>(T msg, object filter = null) where T : MessageBase
        {
            return GameSystem.Dispatch(msg, filter);
        }

        public void DelayedDispatch(float seconds, MessageBase msg, object filter = null)
        {
            GameSystem.DelayedDispatch(seconds, msg, filter);
        }

        protected static void Destroy(UnityEngine.Object obj)
        {
            UnityEngine.Object.Destroy(obj);
        }
    }

    /// <summary>
    /// The field gets the registered module of its type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field), MeansImplicitUse(ImplicitUseKindFlags.Assign)]
    public class InjectionAttribute : Attribute { }

    /// <summary>
    /// The field gets the GameObject, Transform or component at Path: the first name is found
    /// anywhere in the scene, each next name among the descendants of the previous one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field), MeansImplicitUse(ImplicitUseKindFlags.Assign)]
    public class SceneObjectAttribute : Attribute
    {
        public string Path { get; private set; }

        public SceneObjectAttribute(string path)
        {
            this.Path = path;
        }
    }

    public static class AssetInjector
    {
        /// <summary>
        /// Fills the [SceneObject] fields of any object.
        /// </summary>
        public static void Inject(object obj)
        {
            Injector.InjectSceneObjects(obj);
        }
    }

    public static class Injector
    {
        struct FieldSet
        {
            public FieldInfo[] Modules;
            public FieldInfo[] SceneObjects;
        }

        /// <summary>
        /// Keyed by runtime type; each entry is built on the first lookup and kept from then on.
        /// </summary>
        static Dictionary<Type, FieldSet> fieldSets = new Dictionary<Type, FieldSet>();

        static FieldSet GetFields(Type type)
        {
            FieldSet set;
            if (fieldSets.TryGetValue(type, out set))
                return set;

            var modules = new List<FieldInfo>();
            var sceneObjects = new List<FieldInfo>();
            // DeclaredOnly together with the BaseType walk picks up private fields of base
            // classes, which GetFields on the derived type alone would not return, and lists each
            // field once.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(flags))
                {
                    // A field marked with both attributes goes into both lists.
                    if (field.IsDefined(typeof(InjectionAttribute), true))
                        modules.Add(field);
                    if (field.IsDefined(typeof(SceneObjectAttribute), true))
                        sceneObjects.Add(field);
                }
            }
            set.Modules = modules.ToArray();
            set.SceneObjects = sceneObjects.ToArray();
            fieldSets[type] = set;
            return set;
        }

        public static void InjectModules(object obj)
        {
            foreach (var field in GetFields(obj.GetType()).Modules)
            {
                // Looked up by the field's declared type; when no module is found the field keeps
                // its current value.
                var module = GameSystem.FindModule(field.FieldType);
                if (module != null)
                    field.SetValue(obj, module);
            }
        }

        /// <summary>
        /// Fills still empty [Injection] fields of obj that take module.
        /// </summary>
        public static void InjectLate(object obj, IModule module)
        {
            foreach (var field in GetFields(obj.GetType()).Modules)
            {
                // Only null fields are filled, and only when module fits the field type, so values
                // set earlier stay as they are.
                if (field.GetValue(obj) == null && field.FieldType.IsInstanceOfType(module))
                    field.SetValue(obj, module);
            }
        }

        public static void InjectSceneObjects(object obj)
        {
            foreach (var field in GetFields(obj.GetType()).SceneObjects)
            {
                // A field is in SceneObjects only when the attribute is defined on it, so index 0
                // exists.
                var attr = (SceneObjectAttribute)field.GetCustomAttributes(typeof(SceneObjectAttribute), true)[0];
                object found = FindSceneObject(attr.Path, field.FieldType);
                if (found == null)
                    Debug.LogWarning("SceneObject not found: " + attr.Path + " (" + obj.GetType().Name + "." + field.Name + ")");
                // Set even when found is null, so a missing object leaves the field null after the
                // warning.
                field.SetValue(obj, found);
            }
        }

        public static void Uninject(object obj)
        {
            var set = GetFields(obj.GetType());
            foreach (var field in set.Modules)
                field.SetValue(obj, null);
            foreach (var field in set.SceneObjects)
                field.SetValue(obj, null);
        }

        public static object FindSceneObject(string path, Type type)
        {
            // Example: "Canvas/Panel/Button" gives three names: any Transform named Canvas, then a
            // Panel below it, then a Button below that Panel.
            string[] names = path.Split('/');
            Transform tr = FindByDescendants(names);
            // Not there as descendants: the plain path lookup (which fills in blank scene content); what it fills in
            // below an inactive object it does not return, so that is looked up again.
            if (tr == null)
            {
                GameObject go = GameObject.Find(path);
                tr = go != null ? go.transform : FindByDescendants(names);
            }
            if (tr == null)
                return null;

            if (type == typeof(GameObject))
                return tr.gameObject;
            if (type == typeof(Transform))
                return tr;
            // For a component type the result is GetComponent's, which is null when the object
            // lacks that component; any other type gives null.
            if (typeof(Component).IsAssignableFrom(type))
                return tr.GetComponent(type);
            return null;
        }

        static Transform FindByDescendants(string[] names)
        {
            // Candidates are tried in the order returned; when one candidate's chain dead-ends,
            // the next object with the same root name is tried, and the first full match wins.
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (candidate.name != names[0])
                    continue;
                Transform tr = candidate;
                // Each step searches at any depth below the previous match, not only its direct
                // children.
                for (int i = 1; i < names.Length && tr != null; i++)
                    tr = FindDescendant(tr, names[i]);
                if (tr != null)
                    return tr;
            }
            return null;
        }

        // Breadth first, so a direct child wins over a deeper namesake.
        public static Transform FindDescendant(Transform parent, string name)
        {
            // The parent itself is never matched, only its descendants; null when no descendant
            // has the name.
            var queue = new Queue<Transform>();
            queue.Enqueue(parent);
            while (queue.Count > 0)
            {
                Transform tr = queue.Dequeue();
                for (int i = 0; i < tr.childCount; i++)
                {
                    Transform child = tr.GetChild(i);
                    if (child.name == name)
                        return child;
                    queue.Enqueue(child);
                }
            }
            return null;
        }
    }
}
