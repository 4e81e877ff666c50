namespace ESPlatform.Core
{
    /// <summary>
    /// Command.Information contract between application server and control server.
    /// </summary>
    public class Information2ServerContract
    {
        /// <summary>
        /// Identifies the application server that sent this information.
        /// </summary>
        public string SourceServerID
        {
            get;
            set;
        }


        /// <summary>
        /// 要与ESPlatform.Core.ReservedInformationType相对应。  0: void.
        /// </summary>
        public int InformationType
        {
            get;
            set;
        }


        /// <summary>
        /// Raw payload. How it is read depends on InformationType.
        /// </summary>
        public byte[] Info
        {
            get;
            set;
        }
    }
}
