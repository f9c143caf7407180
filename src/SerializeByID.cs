using System;
using System.Collections.Generic;

/// <summary>
/// Use this class if you have a bunch of static data, and only need to refer to individual instances from another class.
/// </summary>
public abstract class SerializeByID
{
    protected SerializeByID() {
    }

    protected delegate object GetObjectDelegate(string id);

    /// <summary>
    /// Maps a type identifier to the function that turns a saved ID back into the shared instance;
    /// first registration wins.
    /// </summary>
    private static Dictionary<string, GetObjectDelegate> ObjectGetters = new Dictionary<string, GetObjectDelegate>();
    private static Dictionary<Type, string> TypeNames = new Dictionary<Type, string>();

    protected static void SetSerializtionData(Type type, string typeID, GetObjectDelegate god) {

        // Registration is repeated per instance for some types, so only the first call for a type
        // identifier is kept and later delegates are ignored.
        if (!ObjectGetters.ContainsKey(typeID)) {
            ObjectGetters.Add(typeID, god);
            TypeNames.Add(type, typeID);
        }
    }

    public static object GetObjectFromID(string typeID, string id) {
        GetObjectDelegate god = null;

        // Returns null for an unregistered type identifier as well as whenever the getter finds no
        // match.
        if (ObjectGetters.TryGetValue(typeID, out god)) {
            return god.Invoke(id);
        }

        return null;
    }

    /// <summary>
    /// The ID that will be given when writing out this object, to identify it as the appropriate type
    /// </summary>
    /// <value>The type ID.</value>
    public string TypeID {
        get {
            string typeID = null;

            // Looks up by the exact runtime type, so a subclass that never registered gets a null
            // TypeID.
            TypeNames.TryGetValue(this.GetType(), out typeID);
            
            return typeID;
        }
    }

    /// <summary>
    /// The ID of the object deriving from this class.
    /// </summary>
    /// <value>The ID.</value>
    public string ID { get; protected set; }
}
