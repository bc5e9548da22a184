/*
 * Holds the options for the PDF reports as public fields with their starting values: to-do list,
 * props list, sign-in sheet and script. Fields are grouped by report through their prefixes.
 */
using Newtonsoft.Json;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Theatre
{
    public class PdfReportSettings
    {
        public string ToDoTheatre = "";
        public string ToDoTitle = "";
        public int TodoStatus = 0;
        /// <summary>
        /// Orientation fields for the to-do, props and sign-in reports start at 1; the role
        /// position for the script report starts at 2.
        /// </summary>
        public int ToDoOrienation = 1;
        public string PropsTheatre = "";
        public string PropsTitle = "";
        public int PropsSort;
        public int PropsOrientation = 1;
        public string SignInTheatre = "";
        public string SignInTitle = "";
        public string SignInDayBegin = "";
        public string SignInDayEnd = "";
        public string SignInFooter = "";
        public int SignInOrienation = 1;
        public int ScriptRolePosition = 2;

        public int CurrentTabPosition;
        public bool ScriptActorPerspective;
        public bool ScriptLineNumbers;
        public bool ScriptBookPageNumbers;

        public bool PropsSelectGet;
        public bool PropsSelectBuy;
        public bool PropsSelectMake;
        public bool PropsShowScenes;
        public bool PropsShowComments;
        /// <summary>
        /// Sign-in sheet headers show date and time unless these are turned off; the task column
        /// starts hidden.
        /// </summary>
        public bool SignInHeaderShowDate = true;
        public bool SignInHeaderShowTime = true;
        public bool SignInHeaderShowTask;
    }
}
