/*
 * Collects the public classes defined in loaded assemblies whose simple names match the given
 * strings. Despite the parameter name, matching is against assembly names, not the namespaces
 * inside them, and ignores case. Only assemblies already loaded into the AppDomain are searched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace com.galnotia.sw.core.system
{
    public class Handler : BaseClass
    {
        public Handler()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
            finally
            {
            }
        }

        public static IList<Type> GetTypesByNamespaces(IList<String> Namespaces)
        {
            try
            {
                // A null or empty list, or any reflection failure such as a
                // ReflectionTypeLoadException from GetTypes, makes the whole call return null
                // rather than a partial list.
                if (Namespaces == null) throw new Exception("No IList<String> representing namespaces submited");
                if (Namespaces.Count == 0) throw new Exception("No IList<String> representing namespaces submited");

                List<Type> RetVal = new List<Type>();
                // Nothing removes repeats, so a name listed twice adds its types twice.
                foreach (String Namespace in Namespaces)
                {
                    foreach (Assembly LoadedAssembly in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (LoadedAssembly.GetName().Name.ToLower() == Namespace.ToLower())
                        {
                            foreach(Type type in LoadedAssembly.GetTypes())
                            {
                                //We only want Classes
                                if (type.IsPublic && type.IsClass)
                                {
                                    // Four fixed type names are left out even when their assembly
                                    // matches.
                                    if(type.FullName!= "com.galnotia.sw.model.system.api.Data"
                                        && type.FullName != "com.galnotia.sw.model.system.api.Responce"
                                        && type.FullName != "com.galnotia.sw.model.system.api.Header"
                                        && type.FullName != "com.galnotia.sw.model.system.api.Message"
                                        )
                                    {
                                        RetVal.Add(type);
                                    }

                                }

                            }
                        }

                    }
                }
                return RetVal;
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Returns the Task.Run task directly, so a null result surfaces as a completed task
        /// holding null.
        /// </summary>
        public static Task<IList<Type>> GetTypesByNamespacesAsync(IList<String> Namespaces)
        {
            return Task.Run(() => GetTypesByNamespaces(Namespaces));
        }
    }
}
