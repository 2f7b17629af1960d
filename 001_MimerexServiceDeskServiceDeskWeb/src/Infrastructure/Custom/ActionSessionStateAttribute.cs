/*
 * Carries the session-state behavior that ControllerFactory applies to requests for the controller
 * action it marks.
 */
using System.Web.SessionState;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
  [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class ActionSessionStateAttribute : System.Attribute
  {
    public SessionStateBehavior Behavior { get; private set; }
    public ActionSessionStateAttribute(SessionStateBehavior behavior)
    {
      this.Behavior = behavior;
    }
  }
}
