namespace DorvoTix
{
    // O que falta na TV para instalar. TvScan.Of decide, Guide diz o que fazer.
    enum Readiness
    {
        Ready,
        /// <summary>
        /// Developer mode is off, or for an "ip:port" entry the port answered.
        /// </summary>
        NotDeveloper,
        /// <summary>
        /// Developer mode points at another PC's IP.
        /// </summary>
        WrongIp,
        /// <summary>
        /// Developer mode has this PC's IP, but the sdb port is closed until the TV restarts.
        /// </summary>
        NeedsRestart,
        Unknown
    }
}
