using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Diagnostics;
using System.IO;
using System.AddIn.Hosting;
using Microsoft.VisualStudio.Tools.Applications.DesignTime;
using Microsoft.VisualStudio.Tools.Applications.DesignTime.Interop;
using EnvDTE;
using System.Collections.Generic;
using System.AddIn;
using Microsoft.VisualStudio.Tools.Applications;
using System.ComponentModel.Design;
using System.Security.Permissions;

namespace VSTA
{
    internal partial class DTEIntegration : MarshalByRefObject, IExternalDebugHost, IDisposable
    {
        private DTE	m_DTE;
        private string m_hostID;
        private DTEEvents m_DTEEvents;
        private SolutionEvents m_SolutionEvents;
        /// <summary>
        /// m_Addins holds the add-ins loaded from the folder at startup. m_DebuggingAddins holds
        /// freshly built ones that run in m_DebugProcess while a project is debugged.
        /// </summary>
        private List<AddIn> m_Addins;
        private AddInProcess m_AddInProcess;
        private ServiceContainer m_Container;
        private Project m_CurProject;
        private string m_DebugChannelUri;
        private List<AddIn> m_DebuggingAddins;
        private AddInProcess m_DebugProcess;
        private AppDomain m_ReflectionDomain;
        private Cyrofen.ReflectionLoader m_ReflectionLoader;

        public DTEIntegration()
        {
        }

        public DTE GetDTE()
        {
            return m_DTE;
        }

        public void ShowIDE()
        {
            if (EnsureDTE())
            {
                m_DTE.MainWindow.Visible = true;
            }
        }

        public void ShutDown()
        {
            if (m_DTE != null)
            {
                // A running debug session is stopped before Quit is called.
                if (m_DTE.Mode == vsIDEMode.vsIDEModeDebug)
                {
                    m_DTE.Debugger.Stop(true);
                }

                m_DTE.Quit();
                m_DTE = null;
            }

            if (m_Addins != null)
            {
                foreach (AddIn addin in m_Addins)
                {
                    addin.Unload();
                }
                m_Addins.Clear();
            }

            if (m_AddInProcess != null)
            {
                // A ProcessId of -1 means the process is not running. In that case Shutdown is
                // skipped and the field is left set.
                if (m_AddInProcess.ProcessId != -1)
                {
                    m_AddInProcess.Shutdown();
                    m_AddInProcess = null;
                }
            }
        }


        public void NotifySolutionOpened()
        {
            try
            {
                // Iterate through all of the projects in the current solution
                // and look for an object that supports the IVstaHostAdapter
                // interface.  If we find one, call its SetDebugInfo helper method
                // to tell the VSTA project system where to find our implementation
                // of the IExternalDebugHost interface for debugging hooks.
                Solution solution = m_DTE.Solution;
                // Only the first project is tracked. EnvDTE collections are 1-based, so Item(1) is
                // the first.
                if (solution.Projects.Count > 0)
                {
                    Project project = solution.Projects.Item(1);

                    m_CurProject = project;

                    IVstaHostAdapter hostAdapter = (IVstaHostAdapter)project.get_Extender("VSTAHostAdapter2007");
                    if (hostAdapter != null)
                    {
                        // The quotes keep the URI a single argument, e.g.
                        // /vstaHostDebugUri:"<uri>".
                        string debugInfo = "/vstaHostDebugUri:\"" + m_DebugChannelUri + "\"";
                        string comLaunchapplication = Process.GetCurrentProcess().MainModule.FileName;

                        hostAdapter.SetDebugInfo(comLaunchapplication, debugInfo, "");
                    }
                }
            }
            catch (Exception )
            {
            }

        }

        public void NotifyDebugStarting()
        {
            try
            {
                // A null m_CurProject makes this throw, and the catch below swallows it.
                string file = GetProjectOutputFile(m_CurProject);
                if (file != null)
                {
                    // The startup add-in is only unloaded and stays in m_Addins, so
                    // NotifyDebugStopping can find it by the same entry point and reload it.
                    string entryPoint = GetEntryPoint(file);
                    AddIn obj;
                    obj = FindAddIn(m_Addins, entryPoint);
                    if (obj != null)
                    {
                        // Remove add-ins to prevent unhandled exceptions caused
                        // by stale assemblies.
                        obj.Unload();
                    }
                    // m_DebugProcess comes from OnBeforeDebugStarting. If it is null, the new
                    // build activates in the host process.
                    obj = LoadAddIn(file, m_DebugProcess);
                    if (obj != null)
                    {
                        m_DebuggingAddins.Add(obj);
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        public void NotifyDebugStopping()
        {
            try
            {
                string file = GetProjectOutputFile(m_CurProject);
                if (file != null)
                {
                    string entryPoint = GetEntryPoint(file);
                    AddIn obj;
                    obj = FindAddIn(m_DebuggingAddins, entryPoint);
                    if (obj != null)
                    {

                        // The debug copy is unloaded and removed before the original is reloaded,
                        // so two add-ins with the same entry point are never loaded at once.
                        obj.Unload();
                        m_DebuggingAddins.Remove(obj);
                    }

                    // Reload the add-in that was loaded when the application started.
                    obj = FindAddIn(m_Addins, entryPoint);
                    if (obj != null)
                    {
                        // The original is reloaded in the host process, as at startup.
                        obj.Load(null);
                    }
                }
            }
            catch (Exception)
            {
            }

            // This sits outside the try, so the debug process is shut down even when unloading or
            // reloading failed.
            if (m_DebugProcess != null)
            {
                if (m_DebugProcess.ProcessId != -1)
                {
                    m_DebugProcess.Shutdown();
                    m_DebugProcess = null;
                }
            }
        }
        //lifeTime interface methods

        public override object InitializeLifetimeService()
        {
            //return null so that the lease never expires.
            return null;
        }

        /// <summary>
        /// Starts a fresh add-in process for the debug session and returns its ID. Returns -1 when
        /// no project is current.
        /// </summary>
        public virtual int OnBeforeDebugStarting()
        {
            int processID = -1;

            if (m_CurProject != null)
            {
                m_DebugProcess = new AddInProcess();
                m_DebugProcess.Start();
                processID = m_DebugProcess.ProcessId;
            }

            return processID;
        }

        // This method is used to spawn another appdomain and create
        // an instance of the object that loads an assembly going through
        // the Reflection-only load pipeline.  This is necessary because
        // enabling Reflection-only loads will cause the executing appdomain
        // to fail if an assembly with the same name is loaded subsequently.
        //
        // This call should be wrapped in a try-catch block because
        // the policy environment variable may not be present for current
        // user when an additional appdomain is created.
        [return : MarshalAs(UnmanagedType.U1)]	
        private bool CreateReflectionDomain()
        {
            // Create reflection-only domain to get entry point
            bool bRet = false;

            // Returns true only when this call created the domain, and only that caller unloads
            // it. A nested call, such as GetEntryPoint during LoadAddinsFromFolder, reuses the
            // outer domain and leaves it alone.
            if (m_ReflectionDomain == null)
            {

                AppDomain domain = AppDomain.CreateDomain("ReflectionDomain");
                m_ReflectionDomain = domain;
                // The loader is created inside the new domain, and this returns a proxy to it.
                m_ReflectionLoader = (Cyrofen.ReflectionLoader)domain.CreateInstanceAndUnwrap
                    ("ReflectionLoader", "Cyrofen.ReflectionLoader");
                bRet = true;
            }

            return bRet;
        }

        private void UnloadReflectionDomain()
        {
            // The proxy is cleared first so nothing calls into a domain that is being unloaded.
            m_ReflectionLoader = null;
            AppDomain domain = m_ReflectionDomain;
            if (domain != null)
            {
                AppDomain.Unload(domain);
                m_ReflectionDomain = null;
            }
        }

        // This function enumerates a given directory gets all
        // dlls in the path and loads add-ins from them
        private void LoadAddinsFromFolder(string path)
        {
            if (Directory.Exists(path))
            {

                try
                {
                    // Spawn a domain so that the reflection only load doesn't
                    // "poison" the default domain.
                    CreateReflectionDomain();

                    // Only the top folder is searched. A DLL that is not an add-in yields null and
                    // is skipped.
                    string[] files = Directory.GetFiles(path, "*.dll", SearchOption.TopDirectoryOnly);
                    for (int i = 0; i < files.Length; ++i)
                    {
                        string file = files[i];

                        // A library that fails to load is reported and skipped, and the rest
                        // still load.
                        try
                        {
                            AddIn addin = LoadAddIn(file, null);
                            if (addin != null)
                            {
                                m_Addins.Add(addin);
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("LoadAddinsFromFolder - " + file + " - " + e.Message);
                        }

                    }
                }
                catch (Exception )
                {
                }
                finally
                {
                    UnloadReflectionDomain();
                }

            }
        }

        private string GetAddinPath(string basePath, string hostName)
        {
            // e.g. basePath "C:\Data" and hostName "Host" give
            // "C:\Data\Cyrofen\VSTA\Host\Addins".
            string path = string.Format(@"Cyrofen\VSTA\{0}\Addins", hostName);
            return Path.Combine(basePath, path);
        }

        private void OnSolutionClosed()
        {
            m_CurProject = null;
        }

        private string GetEntryPoint(string file)
        {
            // Called on its own, this creates and unloads a reflection domain each time. Inside
            // LoadAddinsFromFolder, it uses the domain that is already there.
            bool bIsReflectionDomain = CreateReflectionDomain();

            string entryPoint;
            try
            {
                if (m_ReflectionLoader != null)
                {
                    entryPoint = m_ReflectionLoader.GetEntryPoint(file);
                }
                else
                {
                    // Fallback name, e.g. "Script1.dll" gives "Script1.Main".
                    entryPoint = Path.GetFileNameWithoutExtension(file) + ".Main";
                }
            }
            finally
            {
                // A domain made here is unloaded even when the loader throws.
                if (bIsReflectionDomain)
                {
                    UnloadReflectionDomain();
                }
            }

            return entryPoint;
        }

        // This function will take a file path, find the entry point
        // and load the addin in the given process
        private AddIn LoadAddIn(string file, AddInProcess process)
        {
            AddIn obj = null;
            // This call is outside the try, so its exceptions reach the caller.
            string entryPoint = GetEntryPoint(file);

            try
            {

                // Find the add-in.
                System.Collections.ObjectModel.Collection<AddInToken> tokens =
                    AddInStore.FindAddIn(typeof(IEntryPoint), Microsoft.VisualStudio.Tools.Applications.
                    AddInStoreExtensions.DefaultPipelinePath, file, entryPoint);
                // Only the first matching token is used. Load's result is not checked, so the
                // returned AddIn can have IsLoaded false.
                if (tokens.Count > 0)
                {

                    obj = new AddIn(file, entryPoint, tokens[0], m_Container);
                    obj.Load(process);

                }
            }
            catch (Exception )
            {
            }

            return obj;
        }

        // This function iterates through a list of add-ins, and searches
        // for an add-in with a matching entry point string.  If one is found, that
        // add-in is returned.  If no match is found, the return value is null.
        private AddIn FindAddIn(List<AddIn> list, string className)
        {
            // Returns the first match in list order, or null for an empty list. Neither the list
            // nor its entries may be null.
            AddIn obj;
            List<AddIn>.Enumerator enumerator = list.GetEnumerator();
            if (enumerator.MoveNext())
            {
                while (true)
                {
                    obj = enumerator.Current;
                    if (!obj.MatchEntryPoint(className))
                    {
                        if (!enumerator.MoveNext())
                        {
                            break;
                        }
                        continue;
                    }
                    return obj;
                }
            }

            return null;
        }


        // Given a project within a solution, this function will iterate through
        // the collection of 'output groups' within the build configuration looking
        // for the 'Built' group.  It then returns the file name of the primary output.
        private string GetProjectOutputFile(Project project)
        {
            Configuration config = project.ConfigurationManager.ActiveConfiguration;
            string filePath = null;

            foreach (OutputGroup outputGroup in config.OutputGroups)
            {
                // Only the first file of the first non-empty "Built" group is taken.
                if (outputGroup.CanonicalName == "Built")
                {
                    string[] fileURLs = (string[])outputGroup.FileURLs;
                    if ((fileURLs != null) && (fileURLs.GetLength(0) > 0))
                    {
                        filePath = fileURLs[0];
                        break;
                    }
                }
            }

            // Convert from URI format to file path format
            if (filePath != null)
            {
                Uri uri = new Uri(filePath);
                filePath = null;
                if (uri.IsFile)
                {
                    filePath = uri.LocalPath;
                }
            }

            return filePath;
        }


        // implement disposable interface
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
