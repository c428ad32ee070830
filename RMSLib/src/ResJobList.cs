/*
 * Gives the job list a view of the stops table that is filtered and sorted from configuration.
 * Residential apps get one filter. Other apps show only jobs without a status, and add correctable
 * jobs when ModMin is above zero. The view is rebuilt each time configuration loads.
 */
using System.Data;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using System.Windows.Forms;
using GenLib;
using GenLib.Utils;
using GenLib.Threads;
using RMSLib.AppData;
using GenLib.Forms;

namespace RMSLib.App
{
    public class ResJobList : JobList
    {
        static string SelectNoDoneList = "";
        /// <summary>
        /// Keeps jobs whose status is empty or null, so jobs that carry any status drop out of the
        /// list.
        /// </summary>
        static string SelectNoCorrectionPeriod =
            RMSLib.AppData.dStops.Fields.JobStatus.ToString() + " = '' or " +
            RMSLib.AppData.dStops.Fields.JobStatus.ToString() + " is null";
        /// <summary>
        /// Also admits rows whose CanCorrect column holds the text of true.ToString().
        /// </summary>
        static string SelectCorrectionPeriod =
            SelectNoCorrectionPeriod + " or " +
            RMSLib.AppData.dStops.Fields.CanCorrect.ToString() + " = '" + true.ToString() + "'";

        string _sJSField = RMSLib.AppData.dStops.Fields.JobStatus.ToString();

        DataView _dvStops = AppVars.dataStops.DataTable.DefaultView;

        public ResJobList()
        {
            // Subscribing and then calling once applies the filter now and again after every later
            // configuration load.
            GenLib.Config.OnLoad += new Config.OnLoadDelegate(Config_OnLoad);
            Config_OnLoad();
        }
        void Config_OnLoad()
        {
            if (AppConfig.AppType == AppConfig.AppTypeEnum.Residential)
            {
                _dvStops.RowFilter = SelectNoDoneList;
            }
            else
            {
                _dvStops.RowFilter = (GenLib.Config.Vars.ModMin > 0 ? SelectCorrectionPeriod : SelectNoCorrectionPeriod);
            }

            _dvStops.RowFilter =
                AppConfig.AppType == AppConfig.AppTypeEnum.Residential ? SelectNoDoneList :
                (GenLib.Config.Vars.ModMin > 0 ? SelectCorrectionPeriod : SelectNoCorrectionPeriod);
            // Sorts by SortOrder and keeps current rows only, so deleted rows stay hidden.
            _dvStops.Sort = RMSLib.AppData.dStops.Fields.SortOrder.ToString();
            _dvStops.RowStateFilter = DataViewRowState.CurrentRows;
        }

        protected override System.Data.DataView DataView
        {
            get { return _dvStops; }
        }
    }
}
