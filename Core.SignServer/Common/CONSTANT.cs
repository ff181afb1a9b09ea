namespace Core.SignServer.Common
{
    /// <summary>
    /// Where an XML signature is put in its signature element.
    /// </summary>
    public class CONSTANT
    {
        /// <summary>The signature is appended as the last child of the signature element.</summary>
        public const int XML_SIGN_MODE_APPENDED = 0;

        /// <summary>A signature already in the signature element is replaced.</summary>
        public const bool NODE_REPLACE = true;
    }
}
