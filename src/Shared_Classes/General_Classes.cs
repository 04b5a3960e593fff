using System;
using System.Runtime.Serialization;
using System.Reflection;

namespace Shared_Classes
{
    /// <summary>
    /// Key/value pair kept serializable so it can be stored with binary serialization.
    /// </summary>
    [Serializable]
    public class Keyed_Object
    {
        //'************************************* PUBLIC VARIABLES/ENUMS/TYPES/CONSTANTS **********************************************

        public string Key { get; set; }
        public object Value { get; set; }
    }

    //Other types provided by this assembly are given full Assembly Qualified Name (AQN) using assembly strong name
    //Class to convert known types from an old Assembly version to the current version
    sealed class TypeConvertor : SerializationBinder
    {
        /// <summary>
        /// Maps types stored by the PELSALOR_Instrument assembly onto the same type names in the
        /// running assembly and binds the list of objects that every network payload is sent in;
        /// any other type is refused, so no other object is built from bytes off the network.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only the unsigned (null key token), neutral-culture form of that assembly is
            // remapped.
            if (assemblyName.Contains("PELSALOR_Instrument") && assemblyName.Contains("Culture=neutral, PublicKeyToken=null"))
            {
                assemblyName = Assembly.GetExecutingAssembly().FullName;
                return Type.GetType(typeName + ", " + assemblyName);
            }
            if (typeName.StartsWith("System.Collections.Generic.List`1[[System.Object,"))
            {
                return typeof(List<object>);
            }
            throw new SerializationException($"Type {typeName} is not expected in a payload.");
        }
    }
    //End of TypeConverter class
}
