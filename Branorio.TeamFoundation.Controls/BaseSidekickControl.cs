using System.Collections.Specialized;
using System.Windows.Forms;
using Branorio.TeamFoundation.Controllers;

namespace Branorio.TeamFoundation.Controls
{
    /// <summary>
    /// A sidekick's control as a tool window hosts it: initialized with the connection's
    /// controller, given the users once they are retrieved, and keeping its settings.
    /// </summary>
    public class BaseSidekickControl : UserControl
    {
        public StringDictionary Settings { get; set; }

        public virtual void Initialize(TfsController controller)
        {
        }

        public virtual void LoadUsers(TfsController controller)
        {
        }
    }
}
