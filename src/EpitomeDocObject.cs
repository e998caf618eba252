/*
 * Bundles the state saved in an epitome file (input image path and bitmap, output path, completion
 * flag, display state and the generated Epitome) and supplies a binder that lets deserialization
 * resolve only five listed types, rejecting every other type name with an exception.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;

namespace epitome
{
    /// <summary>
    /// Document which represents an epitome
    /// </summary>
    [Serializable]
    public class EpitomeDocObject : IDeserializationCallback
    {
        #region class instance data
        public string InputImagePath;
        public string EpitomeFilePath;
        public Bitmap InputImageBitmap;
        public bool IsEpitomeDone;
        public string EpitomeShowState;
        public Epitome EpitomeData;
        #endregion

        #region methods
        public EpitomeDocObject()
        {
        }

        public void OnDeserialization(object sender)
        {
        }
        #endregion
    }

    /// <summary>
    /// Lets an epitome file name only the types that make up an EpitomeDocObject
    /// </summary>
    public class EpitomeDocBinder : SerializationBinder
    {
        private static Type[] DocTypes = new Type[] {
            typeof(EpitomeDocObject), typeof(Epitome), typeof(Patch), typeof(Bitmap), typeof(System.Collections.ArrayList) };

        /// <summary>
        /// Matching uses only the type's full name and ignores assemblyName, so a listed name from
        /// any assembly resolves to the local type.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (Type t in DocTypes)
            {
                if (t.FullName == typeName)
                {
                    return t;
                }
            }
            throw new SerializationException("Type not allowed in an epitome file: " + typeName);
        }
    }
}
