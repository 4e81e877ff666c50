/*
 * Holds one IMessage result together with the string key and DateTime it was stored under, each
 * read and replaced through a getter and setter pair. Nothing here checks age, so any expiry test
 * on Timestamp is up to the caller.
 */
using System;

using SelneVex.Core;

/// <summary>
/// 存储请求的结果和时间戳
/// </summary>
internal class CachedResponse
{
    private IMessage _message;
    private DateTime _timestamp;
    private String _key;

    /// <summary>
    /// The parameter _key hides the field of the same name, so this. selects the field.
    /// </summary>
    public CachedResponse(String _key, IMessage res, DateTime time)
    {
        this._key = _key;
        this._message = res;
        this._timestamp = time;
    }

    #region 基本属性

    /// <summary>
    /// 结果数据
    /// </summary>
    public IMessage Message()
    {
        return _message;
    }

    public void SetMessage(IMessage value)
    {
        _message = value;
    }

    /// <summary>
    /// 生成的时间
    /// </summary>
    public DateTime Timestamp()
    {
        return _timestamp;
    }

    public void SetTimestamp(DateTime value)
    {
        _timestamp = value;
    }

    /// <summary>
    /// 键值
    /// </summary>
    public String Key()
    {
        return _key;
    }

    public void SetKey(String value)
    {
        _key = value;
    }

    #endregion
}
