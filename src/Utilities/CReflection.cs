using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;

namespace Utilities
{
    /// <summary>
    /// Call the generic version report methods with an explicit version number string.
    /// </summary>
    public static class CReflection
    {
        #region ---------- Public Methods ----------

        /// <summary>
        /// Print the Assembly through its AssemblyInfo Attributes.
        /// </summary>
        /// <param name="assembly">Loaded CLR object.  Call Assembly.GetExecutingAssembly for application.</param>
        /// <returns>Version number string.</returns>
        public static String GetInfo(Assembly assembly)
        {
            // A new attribute reader is built on every call, so the attributes are read again each
            // time.
            return new CAttributeAssembly(assembly).ToString();
        }

        /// <summary>
        /// Collect all the public Properties of the Assembly
        /// and dump them in a UTF-8 string.
        /// <seealso cref="AssemblyName"/>
        /// </summary>
        /// <param name="assembly">Active assembly object.</param>
        /// <returns>UTF-8 version text, suitable for writing to the Console.Error stream.</returns>
        /// <exception cref="SecurityException">From Assembly.GetName()</exception>
        public static String GetVersionGeneric(Assembly assembly)
        {
            // 1024 is only the starting capacity; the builder grows as needed.
            StringBuilder sb = new StringBuilder(1024);
            AssemblyName name = null;
            AssemblyName[] names = null;

            // When one of the five caught exceptions occurs, its full text is appended after
            // whatever was already built and that partial result is returned; any other exception
            // reaches the caller.
            try
            {
                name = assembly.GetName();
                names = assembly.GetReferencedAssemblies();

                // entry assembly data
                sb.Append("Scope " + name.FullName + "\r\n");
                sb.Append("  Codebase:  " + name.CodeBase + "\r\n");
                sb.Append("  Hash Algorithm:  " + name.HashAlgorithm + "\r\n");

                // references loaded by the entry assembly
                sb.Append("  References:\r\n");
                for (int i = 0; i < names.Length; i++)
                {
                    // Each reference is numbered from 0 in brackets, e.g. "[0]", followed by its
                    // code base and hash algorithm lines.
                    sb.Append("    [" + i + "]  " + names[i].FullName + "\r\n");
                    sb.Append("      Codebase:  " + names[i].CodeBase + "\r\n");
                    sb.Append("      Hash Algorithm:  " + names[i].HashAlgorithm + "\r\n");
                }
            }
            catch (ArgumentNullException exc) { sb.Append(exc.ToString()); }
            catch (BadImageFormatException exc) { sb.Append(exc.ToString()); }
            catch (FileNotFoundException exc) { sb.Append(exc.ToString()); }
            catch (FileLoadException exc) { sb.Append(exc.ToString()); }
            catch (SecurityException exc) { sb.Append(exc.ToString()); }
            finally
            {
                name = null;
                names = null;
            }
            return sb.ToString();
        }

        #endregion
    }

    #region ---------- Local Classes ----------

    /// <summary>
    /// Access AssemblyInfo inside any .NET assembly
    /// </summary>
    class CAttributeAssembly
    {
        #region ---------- Public Methods ----------

        /// <summary>
        /// Every attribute is optional; an absent one leaves its field null.
        /// </summary>
        public CAttributeAssembly(Assembly assembly)
        {
            object[] attributes;
            Attribute attribute;

            // Attribute.GetCustomAttribute returns null when the attribute is missing, hence the
            // null checks.
            attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
            if (attribute != null)
                title = ((AssemblyTitleAttribute)attribute).Title;

            // The description is read through the array form, taking the first entry when one
            // exists.
            attributes = assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
            if (attributes.Length > 0)
                description = ((AssemblyDescriptionAttribute)(attributes[0])).Description;

            attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            if (attribute != null)
                company = ((AssemblyCompanyAttribute)attribute).Company;

            attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute));
            if (attribute != null)
                copyright = ((AssemblyCopyrightAttribute)attribute).Copyright;

            attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            if (attribute != null)
                product = ((AssemblyProductAttribute)attribute).Product;

            attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyFileVersionAttribute));
            if (attribute != null)
                fileVersion = ((AssemblyFileVersionAttribute)attribute).Version;

            attribute = Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute));
            if (attribute != null)
                informationalVersion = ((AssemblyInformationalVersionAttribute)attribute).InformationalVersion;
        }

        public override String ToString()
        {
            String sAssemblyInfo = title + "  v" + fileVersion + "\r\n";
            sAssemblyInfo += "Copyright " + copyright + "\r\n    " + company + "\r\n\r\n";

            // Description, product and informational version lines appear only when non-empty.
            if (!String.IsNullOrEmpty(description))
                sAssemblyInfo += "  Description: " + description + "\r\n";
            if (!String.IsNullOrEmpty(product))
                sAssemblyInfo += "  Product: " + product + "\r\n";
            if (!String.IsNullOrEmpty(informationalVersion))
                sAssemblyInfo += "  Informational Version: " + informationalVersion + "\r\n";

            return sAssemblyInfo;
        }

        #endregion

        #region ---------- Private Data ----------

        /// <summary>
        /// Each field stays null unless the matching attribute was found.
        /// </summary>
        private string company;
        private string copyright;
        private string description;
        private string fileVersion;
        private string informationalVersion;
        private string product;
        private string title;

        #endregion
    }

    #endregion
}
