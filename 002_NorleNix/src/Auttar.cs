/*
 * Declares an empty class in the NorleNix namespace with no members.
 */
using System.Security.Cryptography;

namespace NorleNix
{
    class Auttar
    {
       
    }
}
