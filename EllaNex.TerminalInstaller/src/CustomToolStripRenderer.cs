/*
 * Checked tool strip buttons get a light gray fill with a dark gray outline, other buttons use the
 * professional look only while the first open form has focus, and the strip gets no border.
 */
using System.Drawing;
using System.Windows.Forms;
namespace EllaNex.TerminalInstaller
{
     internal class CustomToolStripRenderer : ToolStripProfessionalRenderer
     {
          protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
          {
               var button = e.Item as ToolStripButton;
               if (button != null && button.Checked)
               {
                    var bounds = new Rectangle(Point.Empty, e.Item.Size);
                    e.Graphics.FillRectangle(Brushes.LightGray, bounds);
                    // The outline is one pixel smaller than the item because DrawRectangle reaches
                    // one pixel past its size: a 24x24 button gets edges at 0 and 23.
                    e.Graphics.DrawRectangle(Pens.DarkGray, 0, 0, bounds.Width - 1, bounds.Height - 1);
                    return;
               }

               // When that form lacks focus, unchecked buttons get no background at all, so no
               // hover highlight shows.
               if (Application.OpenForms[0].ContainsFocus)
               {
                    base.OnRenderButtonBackground(e);
               }
          }
          protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
          {
               // do nothing.
          }
     }
}
