/*
 * Makes Json.NET serialize objects by their instance fields rather than their properties, so save
 * games capture private state without attributes on each class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Irrelevant.Assets.Scripts.CoreGame.Serialization
{
    public class SaveGameContractProvider : DefaultContractResolver
    {
        /// <summary>
        /// Default behaviour. Create all instance fields
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var list = new List<JsonProperty>();

            // Takes public and non-public instance fields; properties are never included, and
            // fields marked [NonSerialized] are skipped.
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var field in fields) {
                if (field.GetCustomAttributes(typeof(NonSerializedAttribute), false).Length > 0)
                    continue;
                
                var prop = CreateProperty(field, memberSerialization);
                list.Add(prop);
            }

            // Forcing both flags lets private and read-only fields be written out and then
            // assigned again when loading.
            list.ForEach(p => { p.Writable = true; p.Readable = true; });
            return list;
        }

        protected override JsonContract CreateContract(Type objectType)
        {
            var res = base.CreateContract(objectType);
            // Newtonsoft cannot restore a reference id on an array, so arrays are written by value.
            if (objectType.IsArray)
                res.IsReference = false;
            return res;
        }
    }



}
