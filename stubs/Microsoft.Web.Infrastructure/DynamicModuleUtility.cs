// Stand-in for Microsoft.Web.Infrastructure, which no registry serves: only the member that
// PreApplicationStartCode calls, for the build. It hands the module type on to System.Web, which does the work.
using System;
using System.Web;

namespace Microsoft.Web.Infrastructure.DynamicModuleHelper
{
    public static class DynamicModuleUtility
    {
        public static void RegisterModule(Type moduleType)
        {
            HttpApplication.RegisterModule(moduleType);
        }
    }
}
