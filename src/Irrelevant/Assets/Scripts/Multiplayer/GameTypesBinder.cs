using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Irrelevant.Assets.Scripts.Multiplayer
{
    /// <summary>
    /// Binder for the binary formatter that reads the messages from other players and the map files:
    /// it admits only what these carry, the game's own types, primitives, strings, and arrays and lists
    /// of them. Any other type aborts the read with a SerializationException.
    /// </summary>
    sealed class GameTypesBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type t = Type.GetType(typeName + ", " + assemblyName);
            if (t == null || !IsAllowed(t))
            {
                throw new SerializationException("Unexpected type in message or map: " + typeName);
            }
            return t;
        }

        static bool IsAllowed(Type t)
        {
            if (t.IsArray)
            {
                return IsAllowed(t.GetElementType());
            }
            if (t.IsGenericType)
            {
                foreach (Type arg in t.GetGenericArguments())
                {
                    if (!IsAllowed(arg))
                        return false;
                }
                t = t.GetGenericTypeDefinition();
            }
            return t.Assembly == typeof(GameTypesBinder).Assembly || t.IsPrimitive || t == typeof(string) || t == typeof(List<>);
        }
    }
}
