namespace DorvoTix
{
    // Uma TV Samsung que respondeu na rede, como ela mesma se descreve.
    class FoundTv
    {
        public string Ip;
        public string Name;
        /// <summary>
        /// For example "2020" for the model "20_NIKEM_UHD". Null when the model does not say.
        /// </summary>
        public string Year;
        public bool DeveloperMode;
        /// <summary>
        /// The PC that developer mode lets in. Empty when none was typed on the TV.
        /// </summary>
        public string DeveloperIp;
        /// <summary>
        /// The sdb port 26101 accepted a connection.
        /// </summary>
        public bool SdbOpen;
    }
}
