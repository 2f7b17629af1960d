/*
 * Picks and creates MVC controllers in one of two ways, chosen by the "custom" data token on the
 * route. For custom routes it rebuilds the C# sources under ~/Custom with MSBuild whenever a .cs
 * file there is newer than the last build. It then loads the built DLL from the app domain's
 * dynamic directory and takes the controller type from it. The loaded assembly and its build time
 * are static state shared by all requests, and the build is guarded by a lock. Other routes search
 * the loaded assemblies and get their controller from the LibraryLifecycle container. Per-action
 * session behavior comes from ActionSessionStateAttribute, with MVC's controller-level rule as the
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using Mimerex.Global;
using Mimerex.API.Setting;
using System.Net;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
  public class ControllerFactory : DefaultControllerFactory
  {
    public ControllerFactory() : base()
    {

    }

    public ControllerFactory(IControllerActivator activator) : base(activator)
    {

    }

    static Dictionary<string, Type> _customTypes;

    /// <summary>
    /// Types are keyed by short class name, so a second type with an already registered Name is
    /// ignored and the first registration wins.
    /// </summary>
    public static void AddCustomType(Type type)
    {
      if (_customTypes == null)
      {
        _customTypes = new Dictionary<string, Type>();
      }
      if (!_customTypes.ContainsKey(type.Name))
      {
        _customTypes.Add(type.Name, type);
      }
    }

    /// <summary>
    /// MinValue means no custom build has succeeded yet, which forces a build on the first custom
    /// request.
    /// </summary>
    static DateTime customAssemblyCreated = DateTime.MinValue;
    static Assembly customAssembly = null;
    /// <summary>
    /// Only one request at a time can check the sources, run the build and load the assembly.
    /// </summary>
    static readonly object customAssemblyLock = new object();

    protected override Type GetControllerType(RequestContext requestContext, string controllerName)
    {
      Type type = null;
      
      Type controllerBase = typeof(System.Web.Mvc.Controller);

      if (
        requestContext.RouteData.DataTokens["custom"] != null
        &&
        (bool)requestContext.RouteData.DataTokens["custom"]
      )
      {
        // Sets "controllerName" in the route values, replacing any earlier value.
        requestContext.RouteData.Values["controllerName"] = controllerName + "Controller";
        
        string customBinPath = requestContext.HttpContext.Server.MapPath("~/Custom/Bin");
        
        // This is the newest write time of any .cs file in any folder under ~/Custom, and it is
        // compared with the last build time below.
        DateTime sourceEdited = GetMaxSourceEdited(requestContext.HttpContext.Server.MapPath("~/Custom"));
        
        lock (customAssemblyLock)
        {
        // The assembly is rebuilt when it was never built or a source changed since the last
        // build: built at 10:00 with a file saved at 10:05 gives 10:05 > 10:00, so a rebuild runs.
        if (
          (requestContext.RouteData.DataTokens["custom"] != null && (bool)requestContext.RouteData.DataTokens["custom"])
          &&
          (customAssemblyCreated == DateTime.MinValue || customAssemblyCreated < sourceEdited)
        )
        {
          string outputAssemblyPath = CompileCustom(requestContext.HttpContext.Server.MapPath("~/Custom"), AppDomain.CurrentDomain.DynamicDirectory);
          if (outputAssemblyPath == null)
          {
            // The build time is not recorded here, so the next custom request tries the build
            // again. The null type reaches the custom branch of GetControllerInstance, where MVC's
            // base reports a 404.
            return null;
          }
          customAssemblyCreated = DateTime.Now;
          
          customAssembly = Assembly.LoadFrom(outputAssemblyPath);
        }
        }
        
        // The match is exact on the short name plus the "Controller" suffix, so "Report" finds a
        // public class ReportController deriving from Controller; the namespace plays no part.
        type = customAssembly.GetTypes().FirstOrDefault(t => controllerBase.IsAssignableFrom(t) && t.IsPublic && t.IsClass && t.Name == controllerName + "Controller");
      }
      else
      {
        // Every loaded assembly is searched except the custom build, compared by FullName, so
        // compiled custom controllers are found only through custom routes.
        AppDomain.CurrentDomain.GetAssemblies().Where(a => customAssembly == null || a.FullName != customAssembly.FullName).Map(a =>
        {
          try
          {
            // Only an assembly that references MVC can hold a controller: the others are not searched
            // (under Mono, GetTypes of a large one such as Microsoft.Graph takes seconds on every call).
            if (!a.GetReferencedAssemblies().Any(r => r.Name == controllerBase.Assembly.GetName().Name))
            {
              return true;
            }
            Type typeFound = a.GetTypes().FirstOrDefault(t => controllerBase.IsAssignableFrom(t) && t.IsPublic && t.IsClass && t.Name == controllerName + "Controller");
            if (typeFound != null)
            {
              type = typeFound;
              return false;
            }
          }
          catch (ReflectionTypeLoadException tlex)
          {
            // An assembly whose types can't all be loaded is passed over after each of its loader
            // errors is traced.
            if (tlex.LoaderExceptions != null)
            {
              foreach (Exception lex in tlex.LoaderExceptions)
              {
                Trace.TraceInformation(lex.ExplodeException());
              }
            }
          }
          catch(Exception ex)
          {
            
          }
          return true;
        });

      }

      return type;
    }

    protected override SessionStateBehavior GetControllerSessionBehavior(RequestContext requestContext, Type controllerType)
    {
      if (controllerType == null)
        return SessionStateBehavior.Default;

      var actionName = requestContext.RouteData.Values["action"].ToString();

      MethodInfo controllerMethod = null;
      try
      {

        // The action's method is looked up as a public instance method, ignoring case. Overloaded
        // actions, such as separate GET and POST methods, raise AmbiguousMatchException and leave
        // controllerMethod null, so the controller-level rule applies.
        controllerMethod = controllerType.GetMethod(actionName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

      }
      catch (AmbiguousMatchException)
      { }

      if (controllerMethod != null)
      {
        // Only attributes declared on the method itself are read, and the first one found sets the
        // behavior.
        var attributes = controllerMethod.GetCustomAttributes(typeof(ActionSessionStateAttribute), false).OfType<ActionSessionStateAttribute>();

        var behaviorAttribute = attributes.FirstOrDefault();

        if (behaviorAttribute != null)
          return behaviorAttribute.Behavior;
      }

      // The base reads the SessionState attribute on the controller class and returns Default when
      // the class has none.
      return base.GetControllerSessionBehavior(requestContext, controllerType);
    }

    /// <summary>
    /// A folder with no .cs files yields MinValue, which never triggers a rebuild once a first
    /// build exists.
    /// </summary>
    private DateTime GetMaxSourceEdited(string path)
    {
      DateTime result = DateTime.MinValue;
      Directory.GetFiles(path, "*.cs", SearchOption.AllDirectories).Map(f =>
      {
        FileInfo info = new FileInfo(f);
        if (info.LastWriteTime > result)
        {
          result = info.LastWriteTime;
        }
        return true;
      });
      return result;
    }
   
    private string CompileCustom(string SourcePath, string DestPath)
    {
      try
      {
        // msbuild.exe is taken from the InstallPath value under the .NET Framework 4 Full setup
        // registry key.
        string installationPath = Path.Combine((string)Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full").GetValue("InstallPath", ""), "msbuild.exe");
        
        string tempDir = Path.GetTempPath();
        Directory.CreateDirectory(Path.Combine(tempDir, "IxraRaCustom", "Release"));
        Directory.CreateDirectory(Path.Combine(tempDir, "IxraRaCustom", "Output"));

        // MSBuild rebuilds Build\IxraRaCustom.csproj in Release for AnyCPU, with its intermediate
        // and output paths moved to folders under the temp path.
        ProcessStartInfo psi = new ProcessStartInfo(
            installationPath,
            "Build" + "\\" + "IxraRaCustom.csproj" +
            " /t:Rebuild" + // Rebuild target
            " /p:Configuration=Release" + // Release configuration
            " /p:Platform=AnyCPU" + // Platform options are AnyCPU, x86, x64
                                    // Build and Output locations
                                    " /p:ObjPath=" + Path.Combine(Path.GetTempPath(), "IxraRaCustom") +
            " /p:OutputPath=" + Path.Combine(Path.GetTempPath(), "IxraRaCustom", "Output"));
        psi.UseShellExecute = false; // required for the below properties
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        psi.CreateNoWindow = true;
        // The project path "Build\IxraRaCustom.csproj" is relative to this working directory, the
        // ~/Custom folder.
        psi.WorkingDirectory = SourcePath;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;

        Process p = new Process();
        p.StartInfo = psi;
        p.EnableRaisingEvents = true;

        p.Start();

        // The redirected streams are read before WaitForExit, because a pipe that fills up unread
        // would stall MSBuild.
        String output = p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();

        p.WaitForExit();

        // The standard output of a failed build becomes the exception message, which the catch
        // below turns into a 500 response.
        if (p.ExitCode != 0)
        {
          throw new InvalidOperationException(output);
        }

        
        // The first IxraRaCustom*.dll in the output folder is taken; if there is none, the build
        // left nothing to load and null is returned.
        string compiledCustomDll = Directory.GetFiles(Path.Combine(Path.GetTempPath(), "IxraRaCustom", "Output"), "IxraRaCustom*.dll").FirstOrDefault();
        if (compiledCustomDll == null)
        {
          return null;
        }

        string dll = Path.Combine(DestPath, Path.GetFileName(compiledCustomDll));

        

        // Earlier custom DLLs in the dynamic directory are deleted, and any that raise
        // UnauthorizedAccessException are left in place.
        string[] oldDlls = Directory.GetFiles(DestPath, "IxraRaCustom*.dll");
        foreach (string oldDll in oldDlls)
        {
          try
          {
            File.Delete(oldDll);
          }
          catch (UnauthorizedAccessException uaex)
          {
          }
        }
        
        // Any same-named DLL is overwritten, then the temp Output and Release folders are removed
        // before the next build.
        File.Copy(compiledCustomDll, dll, true);

        Directory.Delete(Path.Combine(Path.GetTempPath(), "IxraRaCustom", "Output"), true);
        Directory.Delete(Path.Combine(Path.GetTempPath(), "IxraRaCustom", "Release"), true);

        return dll;
      }
      catch (Exception ex)
      {
        // Every failure, a nonzero MSBuild exit included, surfaces as a CustomHttpException with
        // status 500 and the text from ExplodeException.
        throw new CustomHttpException(HttpStatusCode.InternalServerError, ex.ExplodeException());
      }
    }

    public static Assembly GetCustomAssembly()
    {
      return customAssembly;
    }

    /// <summary>
    /// Custom controllers are created by MVC's activator. Others come from
    /// LibraryLifecycle.CurrentContainer, with a 404 CustomHttpException when no type was found.
    /// </summary>
    protected override IController GetControllerInstance(RequestContext requestContext, Type controllerType)
    {
      if (
        requestContext.RouteData.DataTokens["custom"] != null
        &&
        (bool)requestContext.RouteData.DataTokens["custom"]
      )
      {
        return base.GetControllerInstance(requestContext, controllerType);
      }
      else
      {
        if (controllerType == null)
          throw new CustomHttpException(HttpStatusCode.NotFound, "Page was not found.");

        var controller = (IController)LibraryLifecycle.CurrentContainer.Resolve(controllerType);

        return controller;
      }
    }
  }
}
