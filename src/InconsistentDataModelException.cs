using System;

namespace torneTec.HostCoreServer
{
    /// <summary>
    /// <para>Thrown when serialized data does not match the data model that reads it.</para>
    /// </summary>
    [Serializable]
    public class InconsistentDataModelException : Exception
    {
    }
}
