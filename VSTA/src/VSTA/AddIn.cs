/*
 * Wraps one add-in token, with its file and entry-point class name, and activates it at full
 * trust. When Load is given an AddInProcess, it activates the token in that process. When it is
 * given null, it activates the token without one. Load then runs the entry point's three
 * initialization calls. A non-null m_EntryPoint is what IsLoaded reports. Unload calls OnShutdown
 * and then shuts down the add-in's controller, each step swallowing its own exceptions, and then
 * clears the entry point.
 */
using System;
using System.AddIn.Hosting;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;

namespace VSTA
{
    internal class AddIn
    {
        protected IEntryPoint m_EntryPoint;
        protected AddInToken m_Token;
        protected ServiceContainer m_Container;
        protected string m_FileName;
        protected string m_ClassName;

        public AddIn(string file, string className, AddInToken token, ServiceContainer container)
        {
            m_EntryPoint = null;
            m_Token = token;
            m_Container = container;
            m_FileName = file;
            m_ClassName = className;
        }

        /// <summary>
        /// The bool is marshalled as a single byte.
        /// </summary>
        [return : MarshalAs(UnmanagedType.U1)]
        public bool Load(AddInProcess process)
        {
            bool bRet = false;

            try
            {
                if (process != null)
                {
                    m_EntryPoint = m_Token.Activate<IEntryPoint>(process,
                                                       AddInSecurityLevel.FullTrust);
                }
                else
                {
                    m_EntryPoint = m_Token.Activate<IEntryPoint>(
                                                       AddInSecurityLevel.FullTrust);
                }
                // The container is handed over first, then data bindings are set up, then
                // initialization is finished.
                m_EntryPoint.Initialize(m_Container);
                m_EntryPoint.InitializeDataBindings();
                m_EntryPoint.FinishInitialization();

                bRet = true;
            }
            catch (Exception)
            {
            }

            return bRet;
        }
        
        [return : MarshalAs(UnmanagedType.U1)]
        public bool Unload()
        {
            if(m_EntryPoint != null)
            {
                try
                {
                    m_EntryPoint.OnShutdown();
                }
                catch (Exception)
                {
                }

                // This runs even if OnShutdown threw, so the controller is still shut down.
                try
                {
                    AddInController cont = AddInController.GetAddInController(m_EntryPoint);
                    cont.Shutdown();
                }
                catch (Exception)
                {
                }
                m_EntryPoint = null;
            }
            return true;
        }
        
        [return : MarshalAs(UnmanagedType.U1)]
        public bool IsLoaded()
        {
            return (m_EntryPoint != null);
        }
        
        [return : MarshalAs(UnmanagedType.U1)]
        public bool MatchEntryPoint(string className)
        {
            // This is an ordinal, case-sensitive comparison, and a null className gives false.
            return m_ClassName.Equals(className);
        }

    }
}
