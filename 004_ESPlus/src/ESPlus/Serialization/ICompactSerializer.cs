/*
 * Serializes objects to bytes, either generically or by runtime type, and deserializes from a
 * start index.
 */
using System;

namespace ESPlus.Serialization
{
    /// <summary>
    /// 序列化接口
    /// </summary>
    public interface ICompactSerializer
    {
        T Deserialize<T>(byte[] buff, int startIndex) where T : new();
        byte[] Serialize<T>(T obj);

        byte[] Serialize(Type type, object obj);
    }
}
