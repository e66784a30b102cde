using Teltarex.Studio.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService
{
    /// <summary>
    /// This file keeps properties that need to be passed in as argument to 
    /// Backend API.
    /// </summary>
    public class CoreProperties
    {
        public string Device;
        public string Iface;
        public Dictionary<string, Object> ifaceProps;
        public Dictionary<string, Object> debugProps;
        public IProjectInfo ProjectInfo;

        public CoreProperties() { }
    }
}
