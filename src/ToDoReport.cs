/*
 * Prints a lined to-do list, optionally filtered to open or closed items. SetupData stores the
 * items, contacts and status and adds the status to the title. GenerateToDoReport then picks the
 * rows and lays out columns whose widths depend on the filter and page orientation. It prints one
 * row per item with a due date, the responsible contact and, for "All", a status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;

namespace Theatre
{
    public class ToDoReport : GenericLinedReport
    {
        string TheatreName = "";
        string ReportTitle = "";
        string ProductionName = "";
        string ToDoStatus = "All";

        PdfStandardFont FontHeader;
        PdfStandardFont FontFooter;
        PdfStandardFont FontName;
        PdfStandardFont FontEvent;
        /// <summary>
        /// Loop index for GenerateToDoReport, kept as a field.
        /// </summary>
        int i;


        List<ToDoItem> ToDos;
        List<ContactInfo> Contacts;

        public void GenerateToDoReport()
        {
            List<ToDoItem> todoList = ToDos;

            // Any status other than "All" filters the list: "Closed" keeps items with Completed ==
            // "Y", and every other value keeps "N". Filtered lists are also sorted by Id, while
            // "All" keeps the input order.
            if( ToDoStatus != "All")
            {
                string completedVal = (ToDoStatus == "Closed" ? "Y" : "N");
                todoList = ToDos.OrderBy(todo => todo.Id).Where(todo => todo.Completed == completedVal).ToList();
            }

            SetHeadingInfo(TheatreName, ReportTitle, ProductionName);
            SetCurrentRowDefinition(1);
            SetRowGap(0.1);

            double width = 0;
            double columnXPos = 0.1;

            AddDataColumn("Bullet", "S", "", 0, 0, "", false, -1, -1);

            // The task width is 4, plus 0.6 when the Status column is left out, plus 2.5 in
            // landscape. Example: landscape with "All" gives 6.5, so Due By sits at 6.6,
            // Responsible at 7.6 and Status at 9.6.
            width = 4;

            if(ToDoStatus != "All")
                width += 0.6;

            if (LandscapeMode)
                width += 2.5;

            AddDataColumn("Task", "S", "Task", 0, 0.1, "", false, width, -1);
            columnXPos += width;

            AddDataColumn("DueDate", "S", "Due By", 0, columnXPos, "", false, -1, -1);

            columnXPos += 1;
            AddDataColumn("Responsible", "S", "Responsible", 0, columnXPos, "", false, -1, -1);

            columnXPos += 2;
            if (ToDoStatus == "All")
            {
                AddDataColumn("Status", "S", "Status", 0, columnXPos, "", false, -1, -1);
            }

            StartReport();

            ToDoItem todo;
            string respId;

            string colValStr = "";

            for (i = 0; i < todoList.Count; ++i)
            {
                todo = todoList[i];

                SetColumnValue("Bullet", "-");
                SetColumnValue("Task", todo.Note);
                colValStr = todo.RequiredDTime;

                DateTime dt;

                // A date that parses is reformatted as month/day/four-digit year; anything else is
                // printed as given.
                if (colValStr != "" && DateTime.TryParse(colValStr, out dt))
                    colValStr = dt.ToString("M/dd/yyyy");

                SetColumnValue("DueDate", colValStr);

                respId = todo.ResponsibleId.ToString();
                colValStr = "";

                // An id of 0 means no one is responsible. Otherwise the first contact whose string
                // id matches supplies the name, and no match leaves the cell blank.
                if (respId != "" && respId != "0")
                {
                    var respCont = Contacts.Where(cont => cont.ContactId == respId).ToList();

                    if (respCont.Count() > 0)
                    {
                        colValStr = respCont[0].FirstName + " " + respCont[0].LastName;
                    }
                }

                SetColumnValue("Responsible", colValStr);

                if (ToDoStatus == "All")
                {
                    colValStr = (todo.Completed == "Y" ? "Closed" : "Open");
                    SetColumnValue("Status", colValStr);
                }

                PrintLine();
            }

            EndReport();
        }

        //---------------------------------------------------------------------
        //  SetupCaptions 
        //---------------------------------------------------------------------
        public void SetupCaptions(string theatre, string rptTitle, string prodName)
        {
            TheatreName = theatre;
            ReportTitle = rptTitle;
            ProductionName = prodName;
        }

        //---------------------------------------------------------------------
        //  SetupData 
        //---------------------------------------------------------------------
        public void SetupData(List<ToDoItem> tdItems, List<ContactInfo> contacts, bool landscapeMode, string status)
        {
            // Call this after SetupCaptions: the suffix is appended to ReportTitle, so setting the
            // captions afterwards would replace it, and calling this twice would append it twice.
            // A status other than "Open", "Closed" or "All" adds no suffix.
            ToDos = tdItems;
            Contacts = contacts;
            ToDoStatus = status;

            switch (status)
            {
                case "Open":
                    ReportTitle += " - Open";
                    break;
                case "Closed":
                    ReportTitle += " - Closed";
                    break;
                case "All":
                    ReportTitle += " - All";
                    break;
            }

            SetLandscapeMode(landscapeMode);
        }
    }
}
