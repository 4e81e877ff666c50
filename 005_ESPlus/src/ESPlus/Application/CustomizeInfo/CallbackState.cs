namespace ESPlus.Application.CustomizeInfo
{
    /// <summary> handler 回调状态归档类。
    /// </summary>
    /// <typeparam name="THandler"></typeparam>
    public class CallbackState<THandler>
    {
        THandler handler;
        /// <summary> 回调函数。
        /// </summary>
        public THandler Handler
        {
            get { return this.handler; }
        }
        /// <summary> 状态信息。
        /// </summary>
        object tag = null;

        public object Tag
        {
            get { return this.tag; }
        }

        /// <summary> 构造函数。
        /// </summary>
        public CallbackState(THandler _handler, object _tag)
        {
            // Set only here; neither property has a setter, so handler and tag stay paired for the
            // object's lifetime. Tag may be null.
            this.handler = _handler;
            this.tag = _tag;
        }
    }
}
