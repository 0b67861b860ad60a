using System;
using System.Runtime.InteropServices;
using System.Reflection;

using Finkit.ManicTime.Shared.Logging;
using Path = System.IO.Path;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Acrobat
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheAllSite)]
    public class AcrobatRetreiver : DocumentRetreiverBase
    {
        /// <summary>
        /// Title and result are cached together; a null result is cached too, so a failed lookup is
        /// not retried until the title changes.
        /// </summary>
        string lastTitle;
        DocumentInfo lastInfo;

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, "acrobat", StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            // only query if title has changed
            if (lastTitle != application.WindowTitle)
            {
                lastInfo = GetFrontMostDocumentPath();
                lastTitle = application.WindowTitle;
            }

            return lastInfo;
        }

        DocumentInfo GetFrontMostDocumentPath()
        {
            object app = null;
            object document = null;
            object avDoc = null;
            object cosObj = null;
            object path = null;

            try
            {
                app = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.App"));

                document = InvokeMember(app, "GetActiveDoc", BindingFlags.Public | BindingFlags.InvokeMethod, null);
                // With no active document there is nothing to resolve further.
                if (document == null)
                {
                    ApplicationLog.WriteInfo("AV document not available");
                    return null;
                }

                avDoc = InvokeMember(document, "GetAVDoc", BindingFlags.Public | BindingFlags.InvokeMethod, null);

                cosObj = InvokeMember(avDoc, "GetCosObj", BindingFlags.Public | BindingFlags.InvokeMethod, null);

                path = InvokeMember(cosObj, "Get", BindingFlags.Public | BindingFlags.InvokeMethod, null);

                if (path != null)
                {
                    string val = path.ToString();

                    if (val.StartsWith(@"/"))
                    {
                        // A leading slash marks a device-independent path whose second character
                        // is the drive letter, so "/C/Docs/a.pdf" becomes "C:/Docs/a.pdf" and then
                        // "C:\Docs\a.pdf".
                        val = val.Substring(1, 1) + ':' + val.Substring(2);
                        val = val.Replace('/', '\\');
                        return new DocumentInfo()
                        {
                            DocumentGroupName = Path.GetFileName(val),
                            DocumentName = val,
                            DocumentType = "File"
                        };
                    }
                }

                // Null is returned when the path object is null or lacks a leading slash.
                return null;
            }
            catch (Exception ex)
            {
                // Any COM or reflection failure is logged and reported as no document, so tracking
                // continues.
                ApplicationLog.WriteError(ex);
                return null;
            }
            finally
            {
                // Every COM object obtained is released here, whether the lookup succeeded,
                // returned early or threw.
                if (cosObj != null)
                {
                    Marshal.ReleaseComObject(cosObj);
                }
                if (avDoc != null)
                {
                    Marshal.ReleaseComObject(avDoc);
                }
                if (document != null)
                {
                    Marshal.ReleaseComObject(document);
                }
                if (app != null)
                {
                    Marshal.ReleaseComObject(app);
                }
            }
        }

        /// <summary>
        /// Late binding through reflection calls the COM members without a compile-time interop
        /// reference.
        /// </summary>
        static object InvokeMember(object root, string name, BindingFlags flags, params object[] args)
        {
            return root.GetType().InvokeMember(name, flags, null, root, args);
        }
    }
}
