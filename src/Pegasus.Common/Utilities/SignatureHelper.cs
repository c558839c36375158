using System.Security.Cryptography;
using System.Text;
using NServiceKit.Text;

namespace Pegasus.Common.Utilities
{
    /// <summary>The hash a digital signature is checked against.</summary>
    public static class SignatureHelper
    {
        /// <summary>SHA-256 of the JSV text of the object (of its runtime type).</summary>
        public static byte[] ComputeHash(this object entity)
        {
            string text = (string)typeof(TypeSerializer).GetMethod(nameof(TypeSerializer.SerializeToString))
                .MakeGenericMethod(entity.GetType()).Invoke(null, new[] { entity });
            return SHA256.HashData(Encoding.UTF8.GetBytes(text));
        }
    }
}
