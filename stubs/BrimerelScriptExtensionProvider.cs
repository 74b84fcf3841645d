// Stand-in for the PAL Plus driver: the script extension provider. Its resources
// (BrimerelResources.resx, embedded) hold the text of each validation topic under "_" + Topic and
// the method script of each built-in script under the script's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;

namespace Ctc.Palplus.Integration.Driver.Brimerel
{
    public class BrimerelScriptExtensionProvider
    {
        private const string ResourceFileName = "BrimerelResources.resources";
        private static readonly string[] s_builtInScriptNames = { "Cmd_Read_Barcode" };

        public BrimerelScriptExtensionProvider()
        {
        }

        /// <summary>
        /// A new ResourceSet over the embedded resources. "_ValueOutOfRange" is a composite format
        /// of {0} parameter, {1} value, {2} minimum, {3} maximum, {4} unit.
        /// </summary>
        public ResourceSet GetResources()
        {
            return new ResourceSet(OpenResources());
        }

        /// <summary>
        /// The names of the scripts every scheduler knows without loading them.
        /// </summary>
        internal IEnumerable<string> BuiltInScriptNames
        {
            get
            {
                return s_builtInScriptNames;
            }
        }

        /// <summary>
        /// The method script text of a built-in script.
        /// </summary>
        internal string GetBuiltInScript(string name)
        {
            using (ResourceSet resources = GetResources())
            {
                string script = resources.GetString(name);
                if (script == null)
                {
                    throw new InvalidOperationException("The resources hold no script '" + name + "'.");
                }
                return script;
            }
        }

        private static Stream OpenResources()
        {
            System.Reflection.Assembly assembly = typeof(BrimerelScriptExtensionProvider).Assembly;
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(ResourceFileName, StringComparison.Ordinal));
            if (resourceName == null)
            {
                throw new InvalidOperationException("The embedded resource " + ResourceFileName + " is missing.");
            }
            return assembly.GetManifestResourceStream(resourceName);
        }
    }
}
