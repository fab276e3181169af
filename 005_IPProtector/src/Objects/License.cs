/*
 * A license starts as FREE with an empty expiration date; SType returns the type's name, FREE or
 * PRO.
 */
using System;

namespace IPProtector.Objects
{
    class License
    {
        internal enum Types { FREE, PRO }
        internal License.Types Type;
        internal string SType { get => this.Type.ToString(); }

        internal string ExpirationDate;

        internal License()
        {
            Type = Types.FREE;
            ExpirationDate = string.Empty;
        }
    }
}
