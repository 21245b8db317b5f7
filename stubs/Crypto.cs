// Stand-in for the host framework's Brarovo.Framework.Common.Crypto: AES-GCM sealed data containers.
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Brarovo.Framework.Xml;

namespace Brarovo.Framework.Common.Crypto
{
    public sealed class CryptoSettings : IXmlStored
    {
        /// <summary>
        /// With no key, nothing is encrypted.
        /// </summary>
        public string Key { get; set; }

        public void Load(XmlNode settingsNode)
        {
            Key = XmlHelper.GetAttrValue(settingsNode, "key", string.Empty);
        }

        public void Save(XmlNode settingsNode)
        {
            XmlHelper.SetAttribute(settingsNode, "key", Key);
        }
    }

    public class CrypterBase
    {
        private const int NONCE_SIZE = 12;

        private const int TAG_SIZE = 16;

        private readonly byte[] key;

        private CrypterBase(string keyText)
        {
            KeyId = string.Empty;
            if (!string.IsNullOrEmpty(keyText))
            {
                key = SHA256.HashData(Encoding.UTF8.GetBytes(keyText));
                KeyId = Convert.ToHexString(SHA256.HashData(key));
            }
        }

        internal string KeyId { get; private set; }

        public static CrypterBase InitFromSettings(CryptoSettings settings)
        {
            return new CrypterBase(settings == null ? null : settings.Key);
        }

        /// <summary>
        /// True only for a container sealed with the same key.
        /// </summary>
        public bool ContainerCanBeProcessed(CryptoContainerInfo info)
        {
            return info.KeyId == KeyId;
        }

        internal byte[] EncryptData(byte[] data)
        {
            if (key == null)
            {
                return data;
            }
            var result = new byte[NONCE_SIZE + TAG_SIZE + data.Length];
            RandomNumberGenerator.Fill(result.AsSpan(0, NONCE_SIZE));
            using (var aes = new AesGcm(key, TAG_SIZE))
            {
                aes.Encrypt(result.AsSpan(0, NONCE_SIZE), data, result.AsSpan(NONCE_SIZE + TAG_SIZE), result.AsSpan(NONCE_SIZE, TAG_SIZE));
            }
            return result;
        }

        public byte[] DecryptData(byte[] data)
        {
            if (key == null)
            {
                return data;
            }
            var result = new byte[data.Length - NONCE_SIZE - TAG_SIZE];
            using (var aes = new AesGcm(key, TAG_SIZE))
            {
                aes.Decrypt(data.AsSpan(0, NONCE_SIZE), data.AsSpan(NONCE_SIZE + TAG_SIZE), data.AsSpan(NONCE_SIZE, TAG_SIZE), result);
            }
            return result;
        }
    }

    public sealed class CryptoContainerInfo
    {
        public byte[] Data { get; set; }

        public string MetadataStr { get; set; }

        public string OwnerTypeStr { get; set; }

        public string KeyId { get; set; }
    }

    public static class CryptoContainerHelper
    {
        public static bool WriteContainer(CrypterBase crypter, byte[] data, out string error, string fileName, Type ownerType, Action<XmlWriter> writeMetadata)
        {
            try
            {
                var metadata = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(metadata, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    writer.WriteStartElement("metadata");
                    writeMetadata(writer);
                    writer.WriteEndElement();
                }
                var info = new CryptoContainerInfo
                {
                    Data = crypter.EncryptData(data),
                    MetadataStr = metadata.ToString(),
                    OwnerTypeStr = ownerType.Name,
                    KeyId = crypter.KeyId
                };
                ObjectStateSaver.SaveObjectState(fileName, info);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static bool ReadContainer(string fileName, out CryptoContainerInfo info, out string error)
        {
            info = null;
            try
            {
                error = ObjectStateSaver.LoadObjectState(fileName, out info) ? null : "No crypto container in " + fileName;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error == null;
        }
    }
}

namespace Brarovo.Framework.Common.Crypto.PropertyGrid
{
    public class ChildObjectConverter : ExpandableObjectConverter
    {
    }
}
