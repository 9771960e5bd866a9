using System;

namespace CryptosProxyNS {
    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.42")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/")]
    public enum EncryptionMethod {
        None = 0,

        Rinjdael = 1,

        RSA = 2,
    }
}
