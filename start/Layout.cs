// The host's part: what a scene or prefab file would hold beyond the objects a builder names. Each
// unset view reference of a component (a GameObject, Transform, the engine's UI components, the
// game's own UI components) gets a blank child object of that type, as the scene would have given
// it one; a reference to one of the game's singletons points at its instance; a prefab reference
// gets a blank prefab. Data references (cards, heroes, dungeons: the config resources) are never
// made blank: the builders set them from data/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Start
{
    public static class Layout
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>A child object of the parent (a root when parent is null).</summary>
        public static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent.transform, false);
                // An object of a UI is laid out by a RectTransform, as its parent is.
                if (parent.transform is RectTransform)
                {
                    go.AddComponent<RectTransform>();
                }
            }
            return go;
        }

        /// <summary>A child object holding a component, with its StateMachine when transitions are given.</summary>
        public static T Add<T>(GameObject parent, string name, params StateMachine.Transition[] transitions) where T : Component
        {
            GameObject go = Child(parent, name);
            if (transitions.Length > 0)
            {
                Machine(go, transitions);
            }
            T component = go.AddComponent<T>();
            Fill(component, 0);
            return component;
        }

        /// <summary>A StateMachine on the object, starting Inactive, with the transitions its code implies.</summary>
        public static StateMachine Machine(GameObject go, params StateMachine.Transition[] transitions)
        {
            StateMachine machine = go.AddComponent<StateMachine>();
            machine.transitions = transitions.ToList();
            return machine;
        }

        /// <summary>from -(on)-> to.</summary>
        public static StateMachine.Transition T(string from, string on, string to)
        {
            return new StateMachine.Transition(from, on, to);
        }

        static GameObject[] scene = new GameObject[0];

        static GameObject scenePrefabs;

        /// <summary>
        /// Where the prefabs a scene holds are kept: an inactive root of the scene being built
        /// (gone with the scene), or the persistent prefab root outside a scene.
        /// </summary>
        static GameObject PrefabParent
        {
            get { return scenePrefabs != null ? scenePrefabs : Scenes.PrefabRoot; }
        }

        /// <summary>Starts a scene's layout: its prefabs go under a root of its own.</summary>
        public static void BeginScene()
        {
            scenePrefabs = new GameObject("ScenePrefabs");
            scenePrefabs.SetActive(false);
        }

        /// <summary>
        /// Gives every component under the roots (and those the blanks bring) its unset view
        /// references; a singleton reference points at the instance among the roots, or the live one.
        /// </summary>
        public static void Fill(params GameObject[] roots)
        {
            scene = roots;
            foreach (GameObject root in roots)
            {
                foreach (Component c in root.GetComponentsInChildren<Component>(true))
                {
                    Fill(c, 0);
                }
            }
            scenePrefabs = null;
        }

        /// <summary>An inactive object kept for Instantiate, with a component filled as Fill fills it.</summary>
        public static T Prefab<T>(string name) where T : Component
        {
            GameObject go = Child(PrefabParent, name);
            go.AddComponent<RectTransform>();
            T component = typeof(T) == typeof(Transform) ? (T)(Component)go.transform : go.AddComponent<T>();
            foreach (Component c in go.GetComponents<Component>())
            {
                Fill(c, 0);
            }
            return component;
        }

        /// <summary>An inactive object kept for Instantiate, holding these components, each filled.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            GameObject go = Child(PrefabParent, name);
            go.AddComponent<RectTransform>();
            foreach (Type type in components)
            {
                go.AddComponent(type);
            }
            foreach (Component c in go.GetComponents<Component>())
            {
                Fill(c, 0);
            }
            return go;
        }

        /// <summary>A button prefab: a Button with its Image and a text child.</summary>
        public static GameObject ButtonPrefab(string name)
        {
            Button button = Prefab<Button>(name);
            button.gameObject.AddComponent<Image>();
            Add<TextMeshProUGUI>(button.gameObject, "Text");
            return button.gameObject;
        }

        static void Fill(Component c, int depth)
        {
            if (!(c is MonoBehaviour))
            {
                return;
            }
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                if (t.Assembly == typeof(Component).Assembly)
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsStatic || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || f.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    if (!typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) || (UnityEngine.Object)f.GetValue(c) != null)
                    {
                        continue;
                    }
                    UnityEngine.Object blank = Blank(c, f, depth);
                    if (blank != null)
                    {
                        f.SetValue(c, blank);
                    }
                }
            }
        }

        /// <summary>What an unset reference of this field's type gets; null for data and assets.</summary>
        static UnityEngine.Object Blank(Component owner, FieldInfo field, int depth)
        {
            Type type = field.FieldType;
            bool prefab = field.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
            if (IsSingleton(type))
            {
                return Singletons(type).FirstOrDefault();
            }
            if (type != typeof(GameObject) && !IsView(type))
            {
                return null;
            }
            if (depth > 3)
            {
                return null;
            }
            // Each part stands in a row of its own, as a scene's parts do, so that its parent is
            // not the component that names it.
            GameObject go = prefab ? Child(PrefabParent, field.Name) : Child(Child(owner.gameObject, field.Name + "Row"), field.Name);
            if (prefab)
            {
                go.AddComponent<RectTransform>();
            }
            UnityEngine.Object made = go;
            if (type == typeof(Transform))
            {
                made = go.transform;
            }
            else if (type != typeof(GameObject))
            {
                // One of the game's own parts waits inactive, as a panel of a screen does, until
                // its screen's code shows it.
                if (type.Assembly != typeof(Component).Assembly && !prefab)
                {
                    go.SetActive(false);
                }
                made = go.AddComponent(type);
            }
            // A button shows its label.
            if (made is Button)
            {
                Add<TextMeshProUGUI>(go, "Label");
                Add<Text>(go, "Text");
            }
            foreach (Component c in go.GetComponents<Component>())
            {
                Fill(c, depth + 1);
            }
            return made;
        }

        static bool IsView(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                return false;
            }
            if (type.Assembly == typeof(Component).Assembly)
            {
                return type.Namespace == "UnityEngine.UI" || type.Namespace == "TMPro" || type == typeof(Transform) || type == typeof(RectTransform)
                    || type == typeof(Canvas) || type == typeof(CanvasGroup) || type == typeof(Animator) || type == typeof(Camera);
            }
            // The game's own components, but not its data (config resources) nor its managers.
            return typeof(MonoBehaviour).IsAssignableFrom(type) && !typeof(IConfigResource).IsAssignableFrom(type) && !IsSingleton(type);
        }

        static bool IsSingleton(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Singleton<>))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The live objects of a singleton type, including those still being built.</summary>
        static IEnumerable<UnityEngine.Object> Singletons(Type type)
        {
            PropertyInfo instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            UnityEngine.Object current = instance == null ? null : (UnityEngine.Object)instance.GetValue(null);
            if (current != null)
            {
                yield return current;
            }
            foreach (GameObject root in scene)
            {
                foreach (Component c in root.GetComponentsInChildren<Component>(true))
                {
                    if (type.IsInstanceOfType(c))
                    {
                        yield return c;
                    }
                }
            }
        }
    }
}
