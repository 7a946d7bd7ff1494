/*
 * A CheckBoxList whose SelectedValues returns the Value strings of the checked items, in item
 * order. It builds a new list on each read, which is empty when nothing is checked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;

namespace MiviLin.Elmah.Presenter
{
    public class NiceCheckBoxList : CheckBoxList
    {
        public IList<string> SelectedValues
        {
            get { return Items.Cast<ListItem>().Where(item => item.Selected).Select(item => item.Value).ToList(); }
        }
    }
}
