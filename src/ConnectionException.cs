/*
 * Exception for a failed server exchange, always carrying the same fixed message.
 */
using System;

namespace BeltaVo
{
    class ConnectionException : Exception
    {
        public ConnectionException() : base("Problem podczas łączenia z serwerem")
        {
                
        }
    }
}
