using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ESPlus.Serialization
{
    /// <summary>
    /// Writes an object as its public readable and writable properties and public fields, in a fixed
    /// order, without names. Both ends must use the same contract class. Members marked with
    /// NotSerializedCompactlyAttribute are skipped. A reference value (string, array, list, class)
    /// is preceded by a flag that tells null from a value.
    /// </summary>
    public class CompactPropertySerializer : ICompactSerializer
    {
        private static readonly CompactPropertySerializer defaultSerializer = new CompactPropertySerializer();
        private readonly Dictionary<Type, MemberInfo[]> memberCache = new Dictionary<Type, MemberInfo[]>();

        public static CompactPropertySerializer Default
        {
            get { return defaultSerializer; }
        }

        public byte[] Serialize<T>(T obj)
        {
            return this.Serialize(typeof(T), obj);
        }

        public byte[] Serialize(Type type, object obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
                this.WriteValue(writer, type, obj);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public T Deserialize<T>(byte[] buff, int startIndex) where T : new()
        {
            using (MemoryStream stream = new MemoryStream(buff, startIndex, buff.Length - startIndex))
            {
                BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
                return (T)this.ReadValue(reader, typeof(T));
            }
        }

        private MemberInfo[] GetMembers(Type type)
        {
            lock (this.memberCache)
            {
                MemberInfo[] members;
                if (!this.memberCache.TryGetValue(type, out members))
                {
                    IEnumerable<MemberInfo> properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
                    IEnumerable<MemberInfo> fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly);
                    members = properties.Concat(fields)
                        .Where(m => !m.IsDefined(typeof(NotSerializedCompactlyAttribute), true))
                        .OrderBy(m => m.Name, StringComparer.Ordinal)
                        .ToArray();
                    this.memberCache[type] = members;
                }
                return members;
            }
        }

        private static Type GetListItemType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return type.GetGenericArguments()[0];
            }
            return null;
        }

        private void WriteValue(BinaryWriter writer, Type type, object value)
        {
            Type nullableOf = Nullable.GetUnderlyingType(type);
            if (nullableOf != null)
            {
                writer.Write(value != null);
                if (value != null)
                {
                    this.WriteValue(writer, nullableOf, value);
                }
                return;
            }

            if (type.IsEnum)
            {
                writer.Write(Convert.ToInt64(value));
                return;
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: writer.Write((bool)value); return;
                case TypeCode.Byte: writer.Write((byte)value); return;
                case TypeCode.SByte: writer.Write((sbyte)value); return;
                case TypeCode.Char: writer.Write((char)value); return;
                case TypeCode.Int16: writer.Write((short)value); return;
                case TypeCode.UInt16: writer.Write((ushort)value); return;
                case TypeCode.Int32: writer.Write((int)value); return;
                case TypeCode.UInt32: writer.Write((uint)value); return;
                case TypeCode.Int64: writer.Write((long)value); return;
                case TypeCode.UInt64: writer.Write((ulong)value); return;
                case TypeCode.Single: writer.Write((float)value); return;
                case TypeCode.Double: writer.Write((double)value); return;
                case TypeCode.Decimal: writer.Write((decimal)value); return;
                case TypeCode.DateTime: writer.Write(((DateTime)value).ToBinary()); return;
            }

            if (type == typeof(Guid))
            {
                writer.Write(((Guid)value).ToByteArray());
                return;
            }

            if (!type.IsValueType)
            {
                writer.Write(value != null);
                if (value == null)
                {
                    return;
                }
            }

            if (type == typeof(string))
            {
                writer.Write((string)value);
                return;
            }

            if (type == typeof(byte[]))
            {
                byte[] bytes = (byte[])value;
                writer.Write(bytes.Length);
                writer.Write(bytes);
                return;
            }

            Type itemType = GetListItemType(type);
            if (itemType != null)
            {
                IList list = (IList)value;
                writer.Write(list.Count);
                foreach (object item in list)
                {
                    this.WriteValue(writer, itemType, item);
                }
                return;
            }

            foreach (MemberInfo member in this.GetMembers(type))
            {
                PropertyInfo property = member as PropertyInfo;
                if (property != null)
                {
                    this.WriteValue(writer, property.PropertyType, property.GetValue(value, null));
                }
                else
                {
                    FieldInfo field = (FieldInfo)member;
                    this.WriteValue(writer, field.FieldType, field.GetValue(value));
                }
            }
        }

        private object ReadValue(BinaryReader reader, Type type)
        {
            Type nullableOf = Nullable.GetUnderlyingType(type);
            if (nullableOf != null)
            {
                return reader.ReadBoolean() ? this.ReadValue(reader, nullableOf) : null;
            }

            if (type.IsEnum)
            {
                return Enum.ToObject(type, reader.ReadInt64());
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.SByte: return reader.ReadSByte();
                case TypeCode.Char: return reader.ReadChar();
                case TypeCode.Int16: return reader.ReadInt16();
                case TypeCode.UInt16: return reader.ReadUInt16();
                case TypeCode.Int32: return reader.ReadInt32();
                case TypeCode.UInt32: return reader.ReadUInt32();
                case TypeCode.Int64: return reader.ReadInt64();
                case TypeCode.UInt64: return reader.ReadUInt64();
                case TypeCode.Single: return reader.ReadSingle();
                case TypeCode.Double: return reader.ReadDouble();
                case TypeCode.Decimal: return reader.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(reader.ReadInt64());
            }

            if (type == typeof(Guid))
            {
                return new Guid(reader.ReadBytes(16));
            }

            if (!type.IsValueType && !reader.ReadBoolean())
            {
                return null;
            }

            if (type == typeof(string))
            {
                return reader.ReadString();
            }

            if (type == typeof(byte[]))
            {
                return reader.ReadBytes(reader.ReadInt32());
            }

            Type itemType = GetListItemType(type);
            if (itemType != null)
            {
                int count = reader.ReadInt32();
                IList list = type.IsArray ? (IList)Array.CreateInstance(itemType, count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < count; i++)
                {
                    object item = this.ReadValue(reader, itemType);
                    if (type.IsArray)
                    {
                        list[i] = item;
                    }
                    else
                    {
                        list.Add(item);
                    }
                }
                return list;
            }

            object obj = Activator.CreateInstance(type, true);
            foreach (MemberInfo member in this.GetMembers(type))
            {
                PropertyInfo property = member as PropertyInfo;
                if (property != null)
                {
                    property.SetValue(obj, this.ReadValue(reader, property.PropertyType), null);
                }
                else
                {
                    FieldInfo field = (FieldInfo)member;
                    field.SetValue(obj, this.ReadValue(reader, field.FieldType));
                }
            }
            return obj;
        }
    }
}
