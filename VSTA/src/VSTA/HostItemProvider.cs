/*
 * Returns the one object given at construction when asked for the OMAgent type. The cookie is
 * ignored, and any other type throws ArgumentOutOfRangeException.
 */
using Cyrofen.VstaMarshaler;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using System;

namespace VSTA
{
    internal class HostItemProvider : IHostItemProvider
    {
        private object m_Object;
        public HostItemProvider(object obj)
        {
            m_Object = obj;
        }

        public virtual object GetHostObject(Type primaryType, string primaryCookie)
        {
            if (primaryType == typeof(OMAgent))
            {
                return m_Object;
            }

            throw new ArgumentOutOfRangeException("primaryType");
        }
    }
}
