namespace ZvitInterface.UniCrypt
{
    /// <summary>
    /// Container kinds by the names the exchange code compares buffer types with.
    /// </summary>
    public static class CryptTypes
    {
        public const USCBuffType ESP_CaDES = USCBuffType.PKCS7CAdESBesSignedData;
    }
}
