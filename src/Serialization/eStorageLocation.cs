/*
 * Chooses file or in-memory storage, with File as the default value 0.
 */
using System;
using System.IO;

namespace SelteRo.Common.Actions.Serialization
{
    public enum eStorageLocation
    {
        File = 0,
        Memory = 1
    }
}
