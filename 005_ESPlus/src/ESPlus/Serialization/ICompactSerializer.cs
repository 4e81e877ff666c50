/*
 * Turns objects into bytes, by generic type or by runtime Type, and reads them back from a start
 * index; reading needs a type with a parameterless constructor.
 */
using ESBasic;

namespace ESPlus.Serialization
{
    /// <summary>
    /// 自定义数据序列化器接口。
    /// </summary>
    public interface ICompactSerializer
    {
        byte[] Serialize<T>(T obj);

        T Deserialize<T>(byte[] buff, int startIndex) where T : new();

        byte[] Serialize(System.Type type, object obj);

    }
}
