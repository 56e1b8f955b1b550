namespace WebSigner.Settings
{
    /// <summary>
    /// The P12 password encrypted under a keystore key, kept per P12 hash in
    /// ISettings.P12BiometricsInfos.
    /// </summary>
    public class BiometricsInfo
    {
        public string KeyName { get; set; }
        public byte[] EncryptedPassword { get; set; }
        public byte[] Iv { get; set; }
    }
}
