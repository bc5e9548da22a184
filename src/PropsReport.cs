/*
 * Prints a props list. Props are filtered by the selected Get, Buy and Make categories, optionally
 * sorted and grouped by type or home location, and printed one per line with name, type, location
 * and status columns, plus optional comment and scene columns. Callers run SetupCaptions and
 * SetupData before GeneratePropsReport, because the column layout depends on landscape mode and
 * the optional columns. Layout 1 is the detail line and layout 2 the group heading, and
 * GeneratePropsReport switches between them for each printed line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Theatre
{
    public class PropsReport : GenericLinedReport
    {

        int i;

        bool ShowScenes = false;


        bool ShowComments = false;

        List<PropItem> Props = null;
        string SortSeq = "Name";

        bool SelGet = true;
        bool SelBuy = true;
        bool SelMake = true;

        string TheatreName = "";
        string ReportTitle = "";
        string ProductionName = "";

        public void GeneratePropsReport()
        {
            List<PropItem> props4Report;
            // For example, Get and Make selected with Buy not selected gives "YNY".
            string selectionFlags = "";

            //Get Props2Report string eg:
            //"YYY" or "YYN" or "NNN"
            selectionFlags = (SelGet ? "Y" : "N") +
                (SelBuy ? "Y" : "N") +
                (SelMake ? "Y" : "N");

            //No specific Props2Report options to be filtered on...
            if (selectionFlags == "YYY" || selectionFlags == "NNN")
            {
                // Selecting all or none means no filtering; this is the same list object as Props,
                // not a copy.
                props4Report = Props;
            }
            else
            {
                //Filter Props based on Props2Report options
                props4Report = new List<PropItem>();

                for (int indx = 0; indx < Props.Count(); ++indx)
                {
                    PropItem thisProp = Props[indx];
                    // A prop is kept if at least one selected category has status "W" or "C". For
                    // example, with only Get selected, a prop whose Get is "N" and Buy is "W" is
                    // dropped.
                    bool isAddnToList = false;

                    // A prop matches when any selected category is To Do or Finished ("W" or "C");
                    // "N" and blank are n/a.
                    if (SelGet && (thisProp.Get == "W" || thisProp.Get == "C"))
                    {
                        isAddnToList = true;
                    }
                    if (SelBuy && (thisProp.Buy == "W" || thisProp.Buy == "C"))
                    {
                        isAddnToList = true;
                    }
                    if (SelMake && (thisProp.Make == "W" || thisProp.Make == "C"))
                    {
                        isAddnToList = true;
                    }

                    if (isAddnToList)
                    {
                        props4Report.Add(thisProp);
                    }
                }
            }

            //Sorted List
            if (SortSeq != "Name")
            {
                // Any sequence other than "Name" sorts by Type when it is "Type" and by
                // HomeLocation otherwise, then by name within each group; "Name" keeps the
                // incoming order unchanged.
                props4Report = props4Report.OrderBy(prop => (SortSeq == "Type" ? prop.Type : prop.HomeLocation))
                                            .ThenBy(prop => prop.Name).ToList();
            }

            // Layouts and the heading row are set before StartReport because the first page header
            // prints the headings from layout 1.
            SetHeadingInfo(TheatreName, ReportTitle, ProductionName);
            SetCurrentRowDefinition(1);
            SetRowGap(0.1);
            SetupDetailLines(rowNum: 1);
            SetupGroupLine(rowNum: 2);
            SetColumnTitleRowNum(1);
            StartReport();

            // Starts empty, so a first group whose key is empty gets no heading line.
            string prevGroup = "";
            string s = "";
            SetCurrentRowDefinition(1);

            for (i = 0; i < props4Report.Count; ++i)
            {
                PropItem crtProp = props4Report[i];

                if (SortSeq != "Name")
                {

                    s = (SortSeq == "Type" ? crtProp.Type : crtProp.HomeLocation);
                    // A group heading prints only when the key changes; this groups correctly
                    // because the list is sorted by the same key.
                    if (prevGroup != s)
                    {
                        SetCurrentRowDefinition(2);
                        SetColumnValue("Group", s.ToUpper());
                        PrintLine();
                        prevGroup = s;
                    }
                }
                SetCurrentRowDefinition(1);
                // Every column of the detail layout is set for each prop, because a value left
                // from the previous prop would otherwise print again.
                SetColumnValue("Bullet", "-");
                SetColumnValue("Quantity", crtProp.Quantity.ToString());

                SetColumnValue("Name", crtProp.Name);
                SetColumnValue("Type", crtProp.Type);
                SetColumnValue("Location", crtProp.HomeLocation);
                SetColumnValue("Get", GetStatusName(crtProp.Get));
                SetColumnValue("Buy", GetStatusName(crtProp.Buy));
                SetColumnValue("Make", GetStatusName(crtProp.Make));
                if (ShowComments)
                {
                    SetColumnValue("Comments", crtProp.Comment);
                }
                if (ShowScenes)
                {
                    SetColumnValue("Scenes", crtProp.Scenes);
                }
                PrintLine();
            }

            EndReport();
        }

        /// <summary>
        /// Positions are inches from the left margin. Bullet sits at 0, Quantity is right-aligned
        /// to end at 0.3, and Name starts at 0.4. Name's width is 3.6, plus 2.5 in landscape, minus
        /// 1.5 for each optional column, so portrait with both optional columns leaves 0.6. In
        /// portrait without them, Type starts at 4.0, Location at 4.8, Get at 5.6, Buy at 6.3 and
        /// Make at 7.0.
        /// </summary>
        private void SetupDetailLines(int rowNum)
        {
            SetCurrentRowDefinition(rowNum);

            double offsetX;
            double commentWidth;
            double sceneWidth;
            double nameWidth;

            commentWidth = 1.5;
            sceneWidth = 1.5;

            offsetX = 0;

            AddDataColumn("Bullet", "S", "", 0, offsetX, "", false);
            offsetX += 0.1;
            AddDataColumn("Quantity", "S", "#", 1, 0.3, "", false);
            offsetX += 0.3;
            nameWidth = 3.6;
            if (LandscapeMode)
            {
                nameWidth += 2.5;
            }
            if (ShowComments)
            {
                nameWidth -= commentWidth;
            }
            if (ShowScenes)
            {
                nameWidth -= sceneWidth;
            }
            // Name has a width, so a long name wraps and makes its line taller.
            AddDataColumn("Name", "S", "Prop", 0, offsetX, "", false, nameWidth);
            offsetX += nameWidth;
            AddDataColumn("Type", "S", "Type", 0, offsetX, "", false);
            offsetX += 0.8;
            AddDataColumn("Location", "S", "Located", 0, offsetX, "", false);
            offsetX += 0.8;
            AddDataColumn("Get", "S", "Get", 0, offsetX, "", false);
            offsetX += 0.7;
            AddDataColumn("Buy", "S", "Buy", 0, offsetX, "", false);
            offsetX += 0.7;
            AddDataColumn("Make", "S", "Make", 0, offsetX, "", false);
            offsetX += 0.7;
            if (ShowComments)
            {
                AddDataColumn("Comments", "S", "Comment", 0, offsetX, "", false, commentWidth);
                offsetX += commentWidth;
            }
            if (ShowScenes)
            {
                AddDataColumn("Scenes", "S", "Scenes", 0, offsetX, "", false, sceneWidth);
                offsetX += sceneWidth;
            }
        }

        /// <summary>
        /// A single unwrapped column at the left margin in 15-point text; its title is never
        /// printed, because layout 1 supplies the headings.
        /// </summary>
        private void SetupGroupLine(int rowNum)
        {
            SetCurrentRowDefinition(rowNum);

            AddDataColumn("Group", "S", "GROUP", 0, 0, "", false, -1, 15);
        }

        /// <summary>
        /// W shows as To Do and C as Finished; any other code, including "N" and blank, prints
        /// empty.
        /// </summary>
        string GetStatusName(string statusCode)
        {
            string r = "";
            if (statusCode == "W") r = "To Do";
            if (statusCode == "C") r = "Finished";
            return r;
        }

        public void SetupCaptions(string theatre, string rptTitle, string prodName)
        {
            // Nulls become empty strings so that the header's empty-title checks skip unused
            // titles.
            if (theatre == null) { theatre = ""; }
            if (rptTitle == null) { rptTitle = ""; }
            if (prodName == null) { prodName = ""; }

            TheatreName = theatre;
            ReportTitle = rptTitle;
            ProductionName = prodName;
        }

        /// <summary>
        /// Only stores settings. SetupDetailLines reads LandscapeMode, ShowComments and ShowScenes
        /// later, so this must run before GeneratePropsReport.
        /// </summary>
        public void SetupData(List<PropItem> propItems, string sortSeq, bool landscapeMode, bool showScenes, 
            bool showComments, 
            bool selGet, bool selBuy, bool selMake)
        {
            this.Props = propItems;
            SortSeq = sortSeq;

            ShowScenes = showScenes;
            ShowComments = showComments;

            SelGet = selGet;
            SelBuy = selBuy;
            SelMake = selMake;

            SetLandscapeMode(landscapeMode);
        }
    }
}
