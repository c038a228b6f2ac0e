using System.Runtime.CompilerServices;
using System.Text;

namespace IxviVex
{
    public partial class Crypto
    {
        /// <summary>
        /// The product key that XOrHash combines with a data hash: the hash of the product name,
        /// so it is as long as the hashes it is combined with.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] GetIxviVexKey()
        {
            return Hash(Encoding.UTF8.GetBytes("IxviVex"));
        }
    }
}
