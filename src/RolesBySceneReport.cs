/*
 * Lists, for each scene in a script's line items, the roles that speak in it. SummarizeScenes
 * collapses the lines into one entry per scene with a de-duplicated role list.
 * GenerateRoleBySceneReport then prints a scene heading followed by its roles in sorted order,
 * flowing in two side-by-side columns per page. A footer note on each page states that only
 * speaking roles are included.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Theatre
{
    public class RolesBySceneReport : GenericLinedReport
    {
        #region Variables

        string TheatreName = "";
        string ReportTitle = "";
        string ProductionName = "";

        List<LineItem> Lines = null;
        List<SceneRolesItem> ScenesSummary = null;

        #endregion

        #region Main Code
        /// <summary>
        /// Walks the lines in order. An "S" line starts a new scene named by its text, an "L" line
        /// adds its roles to the latest scene, other types are ignored, and lines before the first
        /// scene are dropped.
        /// </summary>
        private void SummarizeScenes()
        {
            SceneRolesItem crtSummaryScene = null;
            ScenesSummary = new List<SceneRolesItem>();

            string roleNames;
            string[] rolesSpokenInScene;

            for (int i = 0; i < Lines.Count();++i)
            {
                LineItem lItem = Lines[i];

                switch (lItem.LineType)
                {
                    case "S":
                        {
                            crtSummaryScene = new SceneRolesItem();
                            crtSummaryScene.SceneName = lItem.Line;
                            crtSummaryScene.Roles = new List<string>();
                            ScenesSummary.Add(crtSummaryScene);
                            break;
                        }
                    case "L":
                        {
                            if (crtSummaryScene != null)
                            {
                                // AltRoles, when not empty, replaces Character and may name
                                // several roles separated by commas; for example, "Ann, Bob" adds
                                // Ann and Bob.
                                roleNames = (lItem.AltRoles == "" || lItem.AltRoles == null) 
                                    ? lItem.Character
                                    : lItem.AltRoles;
                                rolesSpokenInScene = roleNames.Split(',');
                                for (int r = 0; r < rolesSpokenInScene.Length; ++r)
                                {
                                    string role = rolesSpokenInScene[r].Trim().ToUpper();
                                    // Duplicates are found ignoring case, and the first spelling
                                    // seen is the one kept; a later "ann" is not added beside
                                    // "Ann".
                                    if (!crtSummaryScene.Roles.Exists(x => x.ToUpper() == role))
                                    {
                                        crtSummaryScene.Roles.Add(rolesSpokenInScene[r].Trim());
                                    }
                                }
                            }
                            break;
                        }
                }


            }
        }

        public void GenerateRoleBySceneReport()
        {
            int i;
            SetHeadingInfo(TheatreName, ReportTitle, ProductionName);
            SetCurrentRowDefinition(1);
            SetRowGap(0.1);
            SetupDetailLines(rowNum: 1);
            SetupGroupLine(rowNum: 2);
            // The heading layout is the detail layout, whose only title is empty, so the heading
            // line shows no title text but still takes HeightLine of space.
            SetColumnTitleRowNum(1);
            // Must come before StartReport, which divides the page width by this count.
            SetNumberOfColumns(2);
            StartReport();

            //Set Report Row to Detail Line
            SetCurrentRowDefinition(1);

            // The summary is built after the first page has started; it depends only on the Lines
            // stored by SetupData.
            SummarizeScenes();

            for (i = 0; i < ScenesSummary.Count(); ++i)
            {
                SceneRolesItem crtSceneRoles = ScenesSummary[i];

                // A scene with no speaking lines still gets its heading, with nothing printed
                // under it.
                SetCurrentRowDefinition(2);
                SetColumnValue("Scene", crtSceneRoles.SceneName);
                PrintLine();

                SetCurrentRowDefinition(1);

                // Sorted with the default string comparer, which compares using the current
                // culture.
                List<string> sortedRoles = crtSceneRoles.Roles.OrderBy(r => r).ToList();

                for (int j = 0;j < sortedRoles.Count();++j)
                {
                    SetColumnValue("Role", sortedRoles[j]);
                    PrintLine();
                }
            }

            EndReport();
        }


        private void SetupDetailLines(int rowNum)
        {
            SetCurrentRowDefinition(rowNum);
            AddDataColumn("Role", "S", "",  0, 0.5, "", false);
        }

        private void SetupGroupLine(int rowNum)
        {
            SetCurrentRowDefinition(rowNum);
            AddDataColumn("Scene", "S", "Act/Scene", 0, 0.0, "", false);
        }

        public void SetupCaptions(string theatre, string rptTitle, string prodName)
        {
            TheatreName = theatre;
            ReportTitle = rptTitle;
            ProductionName = prodName;
        }

        public void SetupData(List<LineItem> lines)
        {
            this.Lines = lines;
        }


        #endregion

        #region Printing and Formatting

        /// <summary>
        /// Placed at BodyEndY plus half an inch, which with the margins from StartReport is a
        /// quarter inch above the page bottom. It draws with the shared options PrintHeader just
        /// left, which are 12-point text without underline.
        /// </summary>
        public override void PrintFooter()
        {
            SetJustifyLeft();
            Slo.X = pt(MarginLeft);
            Slo.Y = pt(BodyStartY + PrintHeight + 0.5);
            CurPage.Graphics.DrawString("NOTE: Scenes include only characters who speak a line.", Sao, Slo);
        }
        #endregion
    }
}
