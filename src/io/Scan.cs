/*
 * Scan derives from BaseClass and has only an empty constructor; ContentType names the values
 * NONE, PDF and PNG.
 */
using System;
using com.galnotia.sw.core.system;

namespace com.galnotia.sw.core.io
{
    public enum ContentType { NONE, PDF, PNG }

    public class Scan : BaseClass
    {
        public Scan()
        {
            try
            {

            }
            catch (Exception)
            {
                System.Diagnostics.Debugger.Break();
            }
            finally
            {
                
            }
        }
    }
}
