/*
 * Thrown when an operation needs a signed-in user and none is present.
 */
using System;

namespace Distropine
{
    public class SignedUserNeededException : Exception
    {
        public SignedUserNeededException()
            :base("User must be signed-in to perform this operation.")
        {
        }
    }
}
