/*
 * Turns an object graph into a tagged binary stream and back. Serialize writes a format version,
 * then SerializeType recursively writes a one-byte BinarySerializeType tag before each value:
 * lists as a count plus items, enums and strings as UTF-8 text, bool, int and long as raw values,
 * and other objects as type full name, property count and name/value pairs. Deserialize checks the
 * version, and DeserializeType walks the same layout, guided at each level by the expected .NET
 * type, while SkipType consumes values whose property no longer exists. StreamBinaryWriter and
 * StreamBinaryReader supply the little-endian primitives both sides share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Toolkit.Binary
{
    public class BinarySerializer
    {
        /// <summary>
        /// The byte value of each member is its position and is written to the stream as a tag, so
        /// reordering or inserting members changes the meaning of stored data; TypeNull (a null
        /// list item) is added last.
        /// </summary>
        private enum BinarySerializeType { TypeObject, TypeList, TypeDictionary, TypeString, TypeBool, TypeInt, TypeLong, TypeNull }

        /// <summary>
        /// Example: Serialize(5) yields 01 00 00 00 for the version, 05 for the TypeInt tag, then
        /// 05 00 00 00; a null object yields the version followed by the single TypeNull tag 07.
        /// </summary>
        public static byte[] Serialize(object obj)
        {
            using (var memoryStream = new MemoryStream())
            {
                var binWriter = new StreamBinaryWriter(memoryStream);
                // Deserialize returns default(T) for any value other than 1, so this number and
                // that check must change together.
                binWriter.Write(1); // Version
                SerializeType(binWriter, obj);
                return memoryStream.ToArray();
            }
        }

        private static void SerializeType(StreamBinaryWriter binWriter, Object obj)
        {
            // Null writes only the tag with no payload, and DeserializeType returns null for it.
            if (obj == null)
            {
                binWriter.Write((byte)BinarySerializeType.TypeNull);
                return;
            }

            var type = obj.GetType();
            // Lists are tested before every other case, so any IList, arrays included, is written
            // as a count plus items, each item tagged on its own, which allows mixed and null
            // elements.
            if (obj is System.Collections.IList)
            {
                var list = obj as System.Collections.IList;
                binWriter.Write((byte)BinarySerializeType.TypeList);
                binWriter.Write(list.Count);
                foreach (var item in list)
                {
                    SerializeType(binWriter, item);
                }
            }
            else if (obj is System.Collections.IDictionary)
            {
                // dictionary is not supported
                throw new NotImplementedException();
            }
            else if (obj is Enum)
            {
                // Enums are stored by name, not by numeric value, so renaming a member breaks
                // reading while reordering members does not; DeserializeType parses the name back,
                // ignoring case.
                binWriter.Write((byte)BinarySerializeType.TypeString);
                binWriter.Write(obj.ToString());
            }
            else if (type == typeof(string))
            {
                binWriter.Write((byte)BinarySerializeType.TypeString);
                binWriter.Write((string)obj);
            }
            else if (type == typeof(bool))
            {
                binWriter.Write((byte)BinarySerializeType.TypeBool);
                binWriter.Write((bool)obj);
            }
            else if (type == typeof(int))
            {
                binWriter.Write((byte)BinarySerializeType.TypeInt);
                binWriter.Write((int)obj);
            }
            else if (type == typeof(Int64))
            {
                binWriter.Write((byte)BinarySerializeType.TypeLong);
                binWriter.Write((long)obj);
            }
            else
            {
                // Any type not matched above is treated as an object made of its public
                // properties.
                IEnumerable<PropertyInfo> properties = type.GetProperties();

                // Filter properties with public getter and setter
                properties = properties.Where(p => p.CanRead && p.CanWrite && p.GetValue(obj, null) != null);

                // Filter properties with DataContract attribute
                if (type.GetCustomAttributes(typeof(DataContractAttribute), true).FirstOrDefault() is Attribute)
                {
                    properties = properties.Where(p => p.GetCustomAttributes(typeof(DataMemberAttribute), true).FirstOrDefault() is Attribute);
                }

                // Materializing once fixes the set, so the count written next matches the
                // name/value pairs written by the loop; properties whose value is null are left
                // out entirely and keep whatever the parameterless constructor set when read back.
                var pList = properties.ToList();

                binWriter.Write((byte)BinarySerializeType.TypeObject);
                // On read this name is only compared against the expected type; it is never used
                // to look a type up.
                binWriter.Write(type.FullName);
                binWriter.Write(pList.Count());

                foreach (var prop in pList)
                {
                    var propValue = prop.GetValue(obj, null);
                    // Each entry is the property name followed by its tagged value, the same
                    // layout SkipType walks.
                    binWriter.Write(prop.Name);
                    SerializeType(binWriter, propValue);
                }
            }
        }

        public static T Deserialize<T>(byte[] data)
        {
            var obj = default(T);

            using (var memoryStream = new MemoryStream(data))
            {
                var binReader = new StreamBinaryReader(memoryStream);
                // The version has to be consumed first so the stream is positioned at the first
                // tag byte.
                var version = binReader.ReadInt();

                if (version == 1)
                {
                    // The expected type drives decoding; the stored tag must fit it or
                    // InvalidCastException is thrown.
                    obj = (T)DeserializeType(binReader, typeof(T));
                }
            }

            return obj;
        }

        private static object DeserializeType(StreamBinaryReader binReader, Type type)
        {
            if (type == null)
            {
                throw new InvalidCastException();
            }

            // Every value begins with exactly one tag byte written by SerializeType.
            var serializeType = (BinarySerializeType)binReader.ReadByte();
            switch (serializeType)
            {
                case BinarySerializeType.TypeObject:
                    {
                        var typeName = binReader.ReadString();
                        // The stored name must equal the expected type's FullName exactly, so an
                        // object written from a subclass into a base-typed property, or read back
                        // as object, is rejected.
                        if (!type.FullName.Equals(typeName))
                        {
                            throw new InvalidCastException();
                        }

                        // Needs a public parameterless constructor; properties absent from the
                        // stream keep the values it sets.
                        var obj = Activator.CreateInstance(type);
                        var count = binReader.ReadInt();

                        for (int i = 0; i < count; i++)
                        {
                            var propName = binReader.ReadString();
                            // Looked up by name at read time, so a property written by an older
                            // shape that no longer exists makes prop null; its value is skipped.
                            var prop = type.GetProperty(propName);
                            if (prop == null)
                            {
                                SkipType(binReader);
                                continue;
                            }
                            // Recurses with the property's declared type, which becomes the
                            // expected type for the nested tag; a TypeNull value makes SetValue
                            // assign null.
                            var propValue = DeserializeType(binReader, prop.PropertyType);
                            prop.SetValue(obj, propValue, null);
                        }

                        return obj;
                    }

                case BinarySerializeType.TypeList:
                    {
                        // The count precedes the items, matching the order Serialize wrote them.
                        var count = binReader.ReadInt();
                        // The expected type must be constructible and implement IList, for example
                        // List<int>.
                        var obj = Activator.CreateInstance(type) as System.Collections.IList;
                        if (obj == null)
                        {
                            throw new InvalidCastException();
                        }

                        // The first generic argument gives the element type, so List<string>
                        // decodes each item as a string.
                        var argType = type.GetGenericArguments()[0];

                        for (int i = 0; i < count; i++)
                        {
                            var item = DeserializeType(binReader, argType);
                            obj.Add(item);
                        }

                        return obj;
                    }

                case BinarySerializeType.TypeDictionary:
                    {
                        // dictionary is not supported
                        throw new NotImplementedException();
                    }

                // Strings and enum names share this tag; the expected type decides which of the
                // two is produced.
                case BinarySerializeType.TypeString:
                    if (type == typeof(string))
                    {
                        return binReader.ReadString();
                    }
                    else if (type.IsEnum)
                    {
                        return Enum.Parse(type, binReader.ReadString(), true);
                    }
                    else
                    {
                        throw new InvalidCastException();
                    }

                case BinarySerializeType.TypeBool:
                    // An object target receives the boxed bool, and a bool? property accepts it
                    // through SetValue.
                    if (type == typeof(bool) || type == typeof(bool?) || type == typeof(object))
                    {
                        return binReader.ReadBool();
                    }
                    else
                    {
                        throw new InvalidCastException();
                    }

                case BinarySerializeType.TypeInt:
                    // Only an exact int, int? or object target is accepted, so a long property
                    // meeting a stored int throws.
                    if (type == typeof(int) || type == typeof(int?) || type == typeof(object))
                    {
                        return binReader.ReadInt();
                    }
                    else
                    {
                        throw new InvalidCastException();
                    }

                case BinarySerializeType.TypeLong:
                    if (type == typeof(long) || type == typeof(long?) || type == typeof(object))
                    {
                        return binReader.ReadLong();
                    }
                    else
                    {
                        throw new InvalidCastException();
                    }

                case BinarySerializeType.TypeNull:
                    // Null is returned whatever the expected type.
                    return null;

                default:
                    // Any tag byte outside the known values ends decoding.
                    throw new InvalidCastException();
            }
        }

        /// <summary>Reads past one stored value without making it.</summary>
        private static void SkipType(StreamBinaryReader binReader)
        {
            // Mirrors the layout of SerializeType exactly; consuming one byte too few or too many
            // would misalign every later tag.
            switch ((BinarySerializeType)binReader.ReadByte())
            {
                case BinarySerializeType.TypeObject:
                    // Type name first, then the property count drives the loop over name/value
                    // pairs.
                    binReader.ReadString();
                    for (int i = binReader.ReadInt(); i > 0; i--)
                    {
                        binReader.ReadString();
                        SkipType(binReader);
                    }
                    break;
                case BinarySerializeType.TypeList:
                    for (int i = binReader.ReadInt(); i > 0; i--)
                    {
                        SkipType(binReader);
                    }
                    break;
                case BinarySerializeType.TypeString:
                    binReader.ReadString();
                    break;
                case BinarySerializeType.TypeBool:
                    binReader.ReadBool();
                    break;
                case BinarySerializeType.TypeInt:
                    binReader.ReadInt();
                    break;
                case BinarySerializeType.TypeLong:
                    binReader.ReadLong();
                    break;
                case BinarySerializeType.TypeNull:
                    break;
                // TypeDictionary and unknown tags cannot be skipped.
                default:
                    throw new InvalidCastException();
            }
        }
    }
}
