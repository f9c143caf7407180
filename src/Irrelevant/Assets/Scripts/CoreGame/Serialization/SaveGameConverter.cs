/*
 * Gives Json.NET compact forms for game types that must not be written as ordinary object graphs.
 * Objects derived from SerializeByID are stored only as a type name and ID and are looked up again
 * on load. Bit arrays and map masks become Base64 byte strings, maps become a fixed set of
 * properties, and positions are packed into one integer. CanConvert decides which types reach
 * WriteJson and ReadJson, and each Read method mirrors the matching write format, so a change on
 * one side needs the same change on the other. SystemRandomCounstructor supplies a fresh Random
 * for the serializer to fill in.
 */
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreGame.Serialization
{
    public class SaveGameConverter : JsonConverter
    {  
        public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is SerializeByID) {
                // Write this as a reference.
                SerializeByID sbid = value as SerializeByID;
                // The object is stored as {TypeID: ID}, so loading looks it up by ID instead of
                // rebuilding its fields.
                WriteDummyObject (writer, sbid.TypeID, sbid.ID);
            }
            else if (value is BitArray) {
                // Write this as a byte array.
                BitArray ba = value as BitArray;
                // Rounds the bit count up to whole bytes: 10 bits gives (10 + 7) >> 3 = 2 bytes.
                // The restored BitArray therefore holds 8 bits per byte, which is 16 in that
                // example.
                byte[] bytes = new byte[(ba.Length + 7) >> 3];
                ba.CopyTo (bytes, 0);
                // Json.NET writes a byte array as a Base64 string, and ReadBitArray decodes that
                // string.
                writer.WriteValue (bytes);
            }
            else if (value is MapMask) {
                MapMask mm = value as MapMask;
                // The byte form comes from MapMask.ConvertToBytes and is read back through the
                // MapMask(byte[]) constructor.
                byte[] bytes = mm.ConvertToBytes();
                writer.WriteValue(bytes);
            }
            else if (value is SMap) {
                // Write this as a dummy.
                WriteDummySMap (value as SMap, writer);
            }
            else if (value is SPos) {
                // X and Y are 16 bits. combine into a 32 bit uint and write that as number.
                SPos sp = (SPos)value;
                // Example: X = 5 and Y = 3 give (3 << 16) + 5 = 196613; ReadSPos splits this back
                // into its halves with 0xffff masks.
                uint combined = (((uint)sp.Y) << 16) + (uint)sp.X;
                writer.WriteValue(combined);
            }
        }

        void WriteDummySMap (SMap sm, JsonWriter writer)
        {
            // Writes something that looks something like:
            // {"Name":"Some map","Width":320,"Height":100,"MapData":"...","TerrainIDs":[...],"ClimateIDs":[...]}
            writer.WriteStartObject ();
            // The property names written here must match the names ReadSMap tests for.
            writer.WritePropertyName ("Name");
            writer.WriteValue (sm.Name);
            writer.WritePropertyName ("Width");
            writer.WriteValue (sm.Width);
            writer.WritePropertyName ("Height");
            writer.WriteValue (sm.Height);
            writer.WritePropertyName ("MapData");
            byte[] bytes = sm.GetMapDataAsBytes ();
            writer.WriteValue (bytes);
            // The terrain and climate ID lists are written in the helper's order, so ReadSMap can
            // rebuild a helper with the same ordering.
            SMap.MapSaveHelper msh = new SMap.MapSaveHelper ();
            writer.WritePropertyName("TerrainIDs");
            writer.WriteStartArray();
            foreach (string s in msh.TerrainBaseTypesIDs) {
                writer.WriteValue(s);
            }
            writer.WriteEndArray();
            writer.WritePropertyName("ClimateIDs");
            writer.WriteStartArray();
            foreach (string s in msh.ClimateTypes) {
                writer.WriteValue(s);
            }
            writer.WriteEndArray();
            writer.WriteEndObject ();
        }

        void WriteDummyObject (JsonWriter writer, string typeName, string ID)
        {
            // Creates something that looks like:
            // { "Artifact" : "Some ID" }
            writer.WriteStartObject ();
            writer.WritePropertyName (typeName);
            writer.WriteValue (ID);
            writer.WriteEndObject ();
        }

        public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null becomes a null reference for every handled type.
            if (reader.TokenType == JsonToken.Null) {
                return null;
            }

            // IsSubclassOf is false for SerializeByID itself, so only derived types are looked up
            // by ID; CanConvert uses the same test.
            if (objectType.IsSubclassOf (typeof(SerializeByID))) {
                return ReadSerializeByID (reader, objectType, existingValue, serializer);
            }
            if (objectType == typeof(BitArray)) {
                return ReadBitArray (reader, objectType, existingValue, serializer);
            }
            if (objectType == typeof(MapMask)) {
                return ReadMapMask (reader, objectType, existingValue, serializer);
            }
            if (objectType == typeof(SMap)) {
                return ReadSMap (reader, objectType, existingValue, serializer);
            }
            if (objectType == typeof(SPos)) {
                return ReadSPos (reader, objectType, existingValue, serializer);
            }

            return null;
        }

        object ReadBitArray (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string subString = null;
            // String contains the serialised Base64 output.
            if (reader.TokenType == JsonToken.String) {
                // Any token other than a string gives null.
                subString = reader.Value.ToString ();
            }
            if (subString == null) {
                return null;
            }

            byte[] bytes = Convert.FromBase64CharArray(subString.ToCharArray(), 0, subString.Length);
            return new BitArray(bytes);
        }

        object ReadMapMask (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string subString = null;
            // String contains the serialised Base64 output.
            if (reader.TokenType == JsonToken.String) {
                subString = reader.Value.ToString();
            }
            if (subString == null) {
                return null;
            }
            
            byte[] bytes = Convert.FromBase64CharArray (subString.ToCharArray (), 0, subString.Length);
            MapMask mm = new MapMask (bytes);
            return mm;
        }

        object ReadSerializeByID (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string typeName = null;
            string id = null;
            // Read the whole object, which is {"<Type>" : "ID"}
            while (reader.Read()) {
                if (reader.TokenType == JsonToken.EndObject) {
                    break;
                }
                // Only the last property name and the last string value are kept, so the format
                // assumes exactly one property.
                if (reader.Value != null) {
                    if (reader.TokenType == JsonToken.PropertyName) {
                        typeName = reader.Value.ToString ();
                    }
                    else if (reader.TokenType == JsonToken.String) {
                        id = reader.Value.ToString ();
                    }
                }
            }

            object o = SerializeByID.GetObjectFromID (typeName, id);
            // A null result from an unknown type name or ID is logged but still returned, which
            // leaves that reference empty in the loaded game.
            if (o == null) {
                Debugging.MyDebug.Error ("Load/Save", "Error reading Json. Type " + typeName + " : " + id);
            }
            return o;
        }

        object ReadSMap (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string name = null;
            string propertyName = null;
            int width = 0;
            int height = 0;
            byte[] bytes = null;
            List<string> TerrainIDOrder = null, ClimateIDOrder = null;

            // Each value is assigned according to the most recent property name. Scalar tokens
            // carry a Value but StartArray does not, which is why arrays are handled in the else
            // branch.
            while (reader.Read()) {
                if (reader.TokenType == JsonToken.EndObject) {
                    break;
                }
                if (reader.Value != null) {
                    if (reader.TokenType == JsonToken.PropertyName) {
                        propertyName = reader.Value.ToString ();
                    }
                    else if (reader.TokenType == JsonToken.String) {
                        if (propertyName == "Name") {
                            name = reader.Value.ToString ();
                        }
                        else if (propertyName == "MapData") {
                            string subString = reader.Value.ToString ();
                            bytes = Convert.FromBase64CharArray (subString.ToCharArray (), 0, subString.Length);
                        }
                    }
                    else if (reader.TokenType == JsonToken.Integer) {
                        // Any integer whose property is not Width is stored as the height, so the
                        // only two integers expected are Width and Height.
                        int val = Convert.ToInt32 (reader.Value);
                        if (propertyName == "Width") {
                            width = val;
                        }
                        else {
                            height = val;
                        }
                    }
                }
                else if (reader.TokenType == JsonToken.StartArray) {
                    // An array under any other property name is read into a throwaway list, so the
                    // reader still moves past it.
                    var dest = new List<string>();
                    if (propertyName == "TerrainIDs") {
                        dest = TerrainIDOrder = new List<string>();
                    }
                    if (propertyName == "ClimateIDs") {
                        dest = ClimateIDOrder = new List<string>();
                    }
                    while (reader.Read()) {
                        if (reader.TokenType == JsonToken.EndArray) {
                            break;
                        }
                        if (reader.TokenType == JsonToken.String) {
                            dest.Add(reader.Value.ToString());
                        }
                    }
                }
            }

            SMap.MapSaveHelper helper;
            // Both ID lists are needed to rebuild the saved ordering; when either is missing, the
            // default legacy helper is used instead.
            if (TerrainIDOrder != null && ClimateIDOrder != null) {
                helper = new Terrain.SMap.MapSaveHelper(TerrainIDOrder, ClimateIDOrder);
            }
            else {
                helper = Terrain.SMap.MapSaveHelper.GetDefaultLegacyHelper();
            }


            SMap sm = new SMap (name, width, height, bytes, helper);
            return sm;
        }

        object ReadSPos (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Mirrors the SPos packing in WriteJson: the low 16 bits are X and the high 16 bits
            // are Y; any other token gives null.
            if (reader.TokenType == JsonToken.Integer) {
                uint combined = Convert.ToUInt32 (reader.Value.ToString());
                int x = ((int)combined) & 0xffff;
                int y = (((int)combined) >> 16) & 0xffff;
                return new Terrain.SPos(x, y);
            }
            return null;
        }

        /// <summary>
        /// Decides which values the serializer routes to this converter; keep this type list in
        /// step with WriteJson and ReadJson.
        /// </summary>
        public override bool CanConvert (Type objectType)
        {
            if (objectType.IsSubclassOf (typeof(SerializeByID))) {
                return true;
            }
            if (objectType == typeof(BitArray)) {
                return true;
            }
            if (objectType == typeof(MapMask)) {
                return true;
            }
            if (objectType == typeof(SMap)) {
                return true;
            }
            if (objectType == typeof(SPos)) {
                return true;
            }

            return false;
        }

        public override bool CanRead {
            get {
                return true;
            }
        }

        public override bool CanWrite {
            get {
                return true;
            }
        }
    }

    public class SystemRandomCounstructor : Newtonsoft.Json.Converters.CustomCreationConverter<System.Random>
    {
        /// <summary>
        /// On load, the serializer populates this new instance from the saved fields; with
        /// SaveGameContractProvider, those are Random's non-public state fields.
        /// </summary>
        public override Random Create (Type objectType)
        {
            return new Random ();
        }
    }
}
