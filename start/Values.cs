// The host's part: a component's serialized values as a scene or prefab file holds them, read from
// data/ (data/prefabs/<component>.json, and the "_values" of a config resource's file and "values" of
// its parts). Its public and [SerializeField] fields are set; a reference to an object is the path of
// a part of the prefab ("" for the prefab itself), else a config resource's id; an on-demand
// reference to an asset is written "bundle/asset".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace Start
{
    public static class Values
    {
        public static void Set(Component component, GameObject prefab, JObject values)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = new SerializedFields(),
                Converters = { new PartReference(prefab), new AssetReference() },
            };
            JsonConvert.PopulateObject(values.ToString(), component, settings);
        }

        /// <summary>The fields the engine serializes: public or [SerializeField], not [NonSerialized].</summary>
        class SerializedFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                List<MemberInfo> fields = new List<MemberInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsDefined(typeof(NonSerializedAttribute), false)));
                }
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Writable = true;
                return property;
            }
        }

        /// <summary>An object: a part of the prefab by its path, else a config resource by its id.</summary>
        class PartReference : JsonConverter
        {
            readonly GameObject prefab;

            public PartReference(GameObject prefab)
            {
                this.prefab = prefab;
            }

            public override bool CanConvert(Type type)
            {
                return typeof(GameObject) == type || typeof(Component).IsAssignableFrom(type);
            }

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                string path = (string)reader.Value;
                if (path == null)
                {
                    return null;
                }
                Transform part = path == "" ? prefab.transform : prefab.transform.Find(path);
                if (part != null)
                {
                    return type == typeof(GameObject) ? (object)part.gameObject : part.GetComponent(type);
                }
                MonoBehaviour resource = ConfigResourceManager.Instance.resources.Find(x => ((IConfigResource)x).Id == path && (type == typeof(GameObject) || type.IsInstanceOfType(x)));
                if (resource == null)
                {
                    throw new InvalidOperationException("no part or config resource " + path + " for " + prefab.name);
                }
                return type == typeof(GameObject) ? (object)resource.gameObject : resource;
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>An on-demand reference to an asset of a bundle, written "bundle/asset".</summary>
        class AssetReference : JsonConverter
        {
            public override bool CanConvert(Type type)
            {
                return typeof(IOnDemandReference).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null;
            }

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                if (reader.Value == null)
                {
                    return existing;
                }
                string[] path = ((string)reader.Value).Split('/');
                object reference = Activator.CreateInstance(type);
                Scenes.SetReference(reference, path[0], path[1], path[0] + "-" + path[1]);
                return reference;
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
