/*
 * Builds a health table of applications and supplies colours for its values. OnInit asks
 * MiviLinElmahErrorService for application health over 1, 2, 7 and 31 days, joins the three
 * shorter windows onto the 31-day result by application key, sorts the rows and binds them to
 * rptApplication. GetStatusColor is the protected helper that turns one health number into a
 * colour name from the HealthStatusColors scale.
 */
using System;
using System.Drawing;
using System.Linq;
using MiviLin.Elmah.Logic;

namespace MiviLin.Elmah.Presenter
{
    public partial class ApplicationStatus : System.Web.UI.UserControl
    {
        /// <summary>
        /// Eight colours, from Green at index 0 to Red at index 7, which GetStatusColor indexes by
        /// the truncated health value; a new array is built on each read.
        /// </summary>
        protected Color[] HealthStatusColors
        {
            get
            {
                return new[]
                           {
                               Color.Green, 
                               Color.Lime, 
                               Color.LawnGreen, 
                               Color.YellowGreen, 
                               Color.Yellow, 
                               Color.Orange, 
                               Color.OrangeRed, 
                               Color.Red
                           };

            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            var dataService = new MiviLinElmahErrorService();
            var days = dataService.GetApplicationsHealth(TimeSpan.FromDays(1));
            var twoDay = dataService.GetApplicationsHealth(TimeSpan.FromDays(2));
            var week = dataService.GetApplicationsHealth(TimeSpan.FromDays(7));
            
            // The 31-day result drives the rows, so only applications present there appear; each
            // shorter window is looked up by the same key, and SingleOrDefault throws if a window
            // holds that key more than once.
            var result =
                dataService.GetApplicationsHealth(TimeSpan.FromDays(31)).Select(
                    m =>
                    new ApplicationView
                        {
                            Name = m.Key,
                            HealthMonth = m.Value,
                            Health24 = days.SingleOrDefault(d => d.Key == m.Key).Value,
                            Health48 = twoDay.SingleOrDefault(d => d.Key == m.Key).Value,
                            HealthWeek = week.SingleOrDefault(d => d.Key == m.Key).Value,
                        });

            // Highest 24-hour value first, ties broken by the 48-hour, week and month values in
            // turn.
            rptApplication.DataSource =
                result.OrderByDescending(a => a.Health24).ThenByDescending(a => a.Health48).
                    ThenByDescending(a => a.HealthWeek).ThenByDescending(a => a.HealthMonth);

            rptApplication.DataBind();
        }

        protected string GetStatusColor(double status)
        {
            // Zero yields null, meaning no colour name at all.
            if (status == 0)
            {
                return null;
            }

            var statusValue = (int) status;
            // The value is truncated and capped at the last index: 3.7 gives index 3
            // (YellowGreen), 12 gives index 7 (Red).
            int index =  statusValue < HealthStatusColors.Length ? statusValue : HealthStatusColors.Length - 1;
            return HealthStatusColors[index].Name;
        }
    }

    public class ApplicationView
    {
        public string Name { get; set; }
        public double Health24 { get; set; }
        public double Health48 { get; set; }
        public double HealthWeek { get; set; }
        public double HealthMonth { get; set; }
        public double HealthYear { get; set; }
    }
}
