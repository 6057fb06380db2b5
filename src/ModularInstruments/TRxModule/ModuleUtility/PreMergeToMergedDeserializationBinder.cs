using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Reflection;            


    namespace Agilent.ModularInstruments.TRxModule.ModuleUtility
    {               
        /// <summary>
        /// Used to resolve old Settings.DeviceState.Cache &lt;-- MaskValues type mapping
        /// </summary>
        internal sealed class PreMergeToMergedDeserializationBinder : SerializationBinder
        {
            /// <summary>
            /// Any type name containing "PersistedValues" binds to a type in this assembly,
            /// whatever the stored assembly name. The match is case-sensitive. Other names return
            /// null, which leaves binding to the formatter's default.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type lReturn = null;
                Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string className = "PersistedValues";
                // 
                // New type of instance found
                //
                if (typeName.Contains(className))
                {
                    // 
                    // Create the new assembly qualified name and return the new type
                    //
                    foreach (Type t in assembly.GetTypes())
                    {
                        // If several types contain the name, the last one in GetTypes order wins.
                        if (t.FullName.Contains(className))
                        {
                            // 
                            // Get the new fully qualified name - return the new type
                            //
                            lReturn = t;
                        }
                    }
                }
                return lReturn;
            }                       
        }


        /// <summary>
        /// Serialization stores these fields by name, so renaming or removing one stops stored
        /// instances from reading back.
        /// </summary>
        [Serializable]
        [System.Reflection.Obfuscation(Exclude = true)]
        internal class PersistedValues
        {
            /// <summary>
            /// The ClassVersion associated with the class implementing this interface
            /// </summary>
            internal string mVersion;
            
            /// <summary>
            /// Dirty count in persist context
            /// On load, this value is incremented and signed
            /// </summary>
            internal long mWriteCount;

            /// <summary>
            /// Settings that are fully protected
            /// </summary>
            internal Dictionary<string, object> mAuthorizedSettings;

            /// <summary>
            /// Settings that can be changed by end users to override the default values
            /// </summary>
            internal Dictionary<string, object> mPublicSettings;


            /// <summary>
            /// Signs the object
            /// </summary>
            internal string mSignature;
        }


        /// <summary>
        /// Defines CoreSerializationBinder
        /// </summary>
        internal class CoreSerializationBinder : SerializationBinder
        {
            #region Methods (1) 

            // Public Methods (1) 

            public override Type BindToType(string assemblyName, string typeName)
            {
                // The old namespace prefix "Agilent.Modular." is rewritten to
                // "Agilent.ModularInstruments." in both the type name and the simple assembly
                // name, ignoring case. For example, "Agilent.Modular.X" becomes
                // "Agilent.ModularInstruments.X". Any "Agilent...PersistedValues" name, old or new
                // namespace, maps straight to PersistedValues. Otherwise Type.GetType returns null
                // if the pair cannot be resolved.
                String sourceTA = assemblyName;
                String sourceTN = typeName;
                String currentTA = System.Reflection.Assembly.GetExecutingAssembly().FullName;

                // This keeps only the simple name from "Name, Version=..., Culture=...,
                // PublicKeyToken=...".
                string sourceAssemblyName = assemblyName.Split(',')[0];
                
                // When the simple names match after renaming, the full name of the running
                // assembly replaces the stored one. This supplies the version and token the stored
                // string lacks.
                string currentAssemblyName = System.Reflection.Assembly.GetExecutingAssembly().FullName.Split(',')[0];

                //
                // .Core file type name replacement
                //
                if (System.Text.RegularExpressions.Regex.IsMatch(sourceTN, "Agilent\\.Modular\\.", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    sourceTN = System.Text.RegularExpressions.Regex.Replace(sourceTN, "Agilent\\.Modular\\.", "Agilent.ModularInstruments.", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                
                //
                // .Core file type assembly name replacement
                //
                if (System.Text.RegularExpressions.Regex.IsMatch(sourceAssemblyName, "Agilent\\.Modular\\.", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    sourceAssemblyName = System.Text.RegularExpressions.Regex.Replace(sourceAssemblyName, "Agilent\\.Modular\\.", "Agilent.ModularInstruments.", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                

                //
                // The serialized key located on the user device has effected a legacy assembly name not matching this 
                // actual assembly. Keys from user device don't have enough detail(i.e. version, PublicKeyToken) to do a type resolution.
                // A token replacement occurs when the assembly strings do not match for a given type name.
                // 
                if (sourceAssemblyName.Equals(currentAssemblyName, StringComparison.CurrentCultureIgnoreCase))
                    sourceTA = currentTA;
                
                // 
                // Instances of 'PersistedValues' exist on customer machines - ensure type is around in case deserialization needs it.
                // 
                if (System.Text.RegularExpressions.Regex.IsMatch(sourceTN, "Agilent\\..*\\.PersistedValues", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return typeof(PersistedValues);

                //
                // By definition unless registered with serializer - the found assembly of type 'sourceTN'
                // is the currently executing assembly which will no match the user device.
                // 
                return Type.GetType(string.Format("{0}, {1}", sourceTN, sourceTA));
            }

            #endregion Methods 

        }

    }
