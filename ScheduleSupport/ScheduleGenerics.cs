using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;


namespace ScheduleSupport {
    /// <summary>
    /// Will determine the next start or end date for a scheduled point based on what ever conditions the point currently has
    /// and what ever exceptions exclude the current schedule from being ran during said dates.
    /// </summary>

    class ScheduleGenerics {
        /// <summary>
        /// Only meaningful right after a subfunction returned true; a failing subfunction sets it
        /// to the fixed failure date.
        /// </summary>
        DateTime output = new DateTime(); // the resulting contact time (used by all "subfunctions")
        DateTime compareDate = new DateTime(); // the caller "ref" time for all the "subfunctions"
        public string errorMessage = ""; // the resulting error message
        /// <summary>
        /// Will find the next ending time for a given point and search start date.  Currently not activated, DO NOT USE.
        /// </summary>
        /// <param name="schedulePointID"></param>
        /// <param name="searchStart"></param>
        /// <param name="checkFor"></param>
        /// <returns></returns>
        public DateTime nextEndDateTime(int schedulePointID, DateTime searchStart, int checkFor) {
            errorMessage = "Function not active, do not use";
            return new DateTime(1974, 2, 7);
        }
        /// <summary>
        /// Will create the correct ref's for finding the scheduled point and conditions based on pointid(spn)
        /// and searchStart in order to find the next start for that scheduled point.  checkFor refers to how 
        /// ahead of time, in minutes, the function will attempt to find a result.  Does not represent the seconds found, however.
        /// </summary>
        /// <param name="scheduledPointID"></param>
        /// <param name="searchStart"></param>
        /// <param name="checkFor"></param>
        /// <param name="strDradaDorDbConn"></param>
        /// <returns></returns>
        public DateTime nextStartDateTime(int scheduledPointID, DateTime searchStart, int checkFor, string strDradaDorDbConn) {
            // Every subfunction reads compareDate and writes output, so one instance must not run
            // two searches at once. Each search resets compareDate and errorMessage before it
            // starts.
            compareDate = searchStart;
            errorMessage = "";
            bool overrideFound = false;

            //create ref 1

            XElement doc = new XElement("ref",
                                        new XAttribute("of", "/scheduledPoint"),
                                        new XAttribute("op", "getall"),
                                        new XElement("int",
                                            new XAttribute("value", scheduledPointID.ToString()),
                                            new XAttribute("name", "ID"))
                                        );

            // The reply is expected to nest the point's exceptions, holidays and schedules as
            // "ref" elements whose "of" is /exception, /holiday or /schedule. The subfunctions
            // select them by that attribute.
            XElement holdingPointList = new DradadorScheduledPoint(strDradaDorDbConn).processDradaDorScheduledPoint(doc, strDradaDorDbConn);

            //check for errors when calling the ref
            if (holdingPointList.Descendants("err").Count() > 0) {
                // Only the first error is reported, because the method returns inside the loop.
                foreach (XElement item in holdingPointList.Descendants("err")){
                    errorMessage = item.Attribute("display").Value;
                    return new DateTime(1974, 2, 7);
                }
            }

                try {
                    // Steps are 10 minutes apart, and the first is at searchStart + 10. For
                    // example, checkFor 60 checks +10 through +60 (six steps). checkFor 65 checks
                    // one more, at +70. checkFor 0 or less checks nothing and ends with "No start
                    // within".
                    for (int i = 0; i < checkFor; i += 10) {
                        compareDate = compareDate.AddMinutes(10); //will always add at least 10 minutes

                        // A match on the first step, and on each later step while overrideFound
                        // stays true, only marks the point as already running and returns nothing.
                        // This way a window in progress at searchStart is passed over. An
                        // exception match keeps overrideFound true, a daily check sets it to its
                        // own result, and a holiday block leaves it as it was.
                        if (i == 0 || overrideFound) {
                            if (checkExceptions(holdingPointList, true)) {
                                overrideFound = true;
                            }
                            else if (!checkForHolidayConflict(holdingPointList, true)) {
                                if (!checkForDailyIsHoliday(holdingPointList, true)) {
                                    overrideFound = checkDailySchedule(holdingPointList, true);
                                }
                            }
                        }
                        else {
                            // Exceptions are checked first and win. A holiday on compareDate's
                            // day, or a matching holiday schedule, then keeps checkDailySchedule
                            // from running.
                            if (checkExceptions(holdingPointList, true)) {
                                return output;
                            }
                            else if (!checkForHolidayConflict(holdingPointList, true)) {
                                if (!checkForDailyIsHoliday(holdingPointList, true)) {
                                    if (checkDailySchedule(holdingPointList, true)) {
                                        return output;
                                    }
                                }
                            }
                        }
                        // Subfunctions catch their own exceptions, set errorMessage and return
                        // false, which looks like no match. This check stops the scan at the step
                        // that failed.
                        if (errorMessage.Length > 0) {
                            return new DateTime(1974, 2, 7);
                        }
                    }
                }
                catch (Exception e) {
                    errorMessage = "Error1:" + e.Message;
                    return new DateTime(1974, 2, 7);
                }
            // Reached only when every step ran without finding a start.
            errorMessage = "No start within " + checkFor.ToString() + " minutes";
            return new DateTime(1974, 2, 7);
        }

        /// <summary>
        /// Is a subfunction, will determine if the schedule is currently ran (for startTime = true), or when it will
        /// run next (for startTime = false) based on any exceptions that prevent the active schedule from being ran.
        /// </summary>
        /// <param name="overrideList"></param>
        /// <param name="startTime"></param>
        /// <returns></returns>
        private bool checkExceptions(XElement overrideList, bool startTime) {
            // Both ends are inclusive, and output is the exception's own StartTime, not the step
            // time. When this returns in the main scan after the first step, the previous step
            // matched no exception, so that start lies in the 10 minutes up to compareDate. With
            // startTime false nothing ever matches.
            try {
                //create ref 2, xelment data list of every active override

                IEnumerable<XElement> allItems =
                    from obj in overrideList.Descendants()
                    where obj.Name.LocalName == "ref" && obj.Attribute("of").Value == "/exception"
                    select obj;
                //Select all active overwrites and check the current time for conflicts

                foreach (XElement item in allItems) {
                    //creates start/end datetimes                    

                    DateTime st = DateTime.ParseExact(item.XPathSelectElement("*[@name='StartTime']").Attribute("value").Value, "M/d/yyyy h:mm:ss tt", null); //StartTime
                    // A missing element, or a time in another format, throws here or on the line
                    // above. The catch below reports it as Error2.
                    DateTime et = DateTime.ParseExact(item.XPathSelectElement("*[@name='EndTime']").Attribute("value").Value, "M/d/yyyy h:mm:ss tt", null); //EndTime                    

                    //if the selecteddate is within the override time
                    if (startTime && compareDate.CompareTo(st) >= 0 && compareDate.CompareTo(et) <= 0 ) { 
                        output = st;
                        return true;
                    }
                }
            }
            catch (Exception e) {
                // The prefixes Error2, Error3, Error5 and Error7 tell which check failed.
                errorMessage = "Error2:" + e.Message;
                output = new DateTime(1974, 2, 7);
                return false;
            }
            return false;
        }
        /// <summary>
        /// Is a subfunction, will determine to see if there are any holidays are active for the given unit and at the given time.  (all holidays are global for now)
        /// </summary>
        /// <param name="holidayList"></param>
        /// <param name="startTime"></param>
        /// <returns></returns>
        private bool checkForHolidayConflict(XElement holidayList, bool startTime) {
            try {
                //get all holidays
                IEnumerable<XElement> allHolidays =
                    from obj in holidayList.Descendants()
                    where obj.Name.LocalName == "ref" && obj.Attribute("of").Value == "/holiday"
                    select obj;

                // Only the date parts are compared, so a holiday blocks whole days from
                // StartDate's day through EndDate's day, inclusive. For example, a holiday from
                // 5:00 PM on one day to 8:00 AM two days later blocks every step on all three
                // days.
                foreach (XElement item in allHolidays) {
                    DateTime SD = DateTime.ParseExact(item.XPathSelectElement("*[@name='StartDate']").Attribute("value").Value, "M/d/yyyy h:mm:ss tt", null); //StartDate
                    DateTime ED = DateTime.ParseExact(item.XPathSelectElement("*[@name='EndDate']").Attribute("value").Value, "M/d/yyyy h:mm:ss tt", null); //EndDate

                    //if the overwrite time is within the start and end dates

                    if (compareDate.Date.CompareTo(SD.Date) >= 0) {
                        if (compareDate.Date.CompareTo(ED.Date) <= 0) {                            
                            if (startTime) {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                errorMessage = "Error3:" + e.Message;
                output = new DateTime(1974, 2, 7); ;
                return false;
            }
            return false;
        }
        /// <summary>
        /// Is a subfunction, will determine if the holiday exceptions would make the schedules isHoliday state False, else
        /// it returns true, false or the next startDateTime if there's a holiday conflict through the function checkForHolidayConflict
        /// </summary>
        /// <param name="scheduleList"></param>
        /// <param name="startTime"></param>
        /// <returns></returns>
        private bool checkForDailyIsHoliday(XElement scheduleList, bool startTime) {
            try {
                //create ref, x element list of every active schedule
                IEnumerable<XElement> allItems =
                       from obj in scheduleList.Descendants()
                       where obj.Name.LocalName == "ref" && obj.Attribute("of").Value == "/schedule"
                       select obj;

                // Only active schedules flagged IsHoliday count here. A match means a holiday
                // schedule covers compareDate, and the caller then skips checkDailySchedule.
                foreach (XElement item in allItems) {
                    //creates start/end datetimes                    
                    DateTime st = DateTime.ParseExact(item.XPathSelectElement("*[@name='StartDateTime']").Attribute("value").Value, "M/d/yyyy h:mm:ss tt", null); //StartDateTime
                    DateTime et = DateTime.ParseExact(item.XPathSelectElement("*[@name='EndDateTime']").Attribute("value").Value, "M/d/yyyy h:mm:ss tt", null); //EndDateTime

                    //set up for switch
                    DayOfWeek systemDayOfWeek = compareDate.DayOfWeek;
                    bool isActive = Convert.ToBoolean(item.XPathSelectElement("*[@name='IsActive']").Attribute("value").Value);
                    bool isHoliday = Convert.ToBoolean(item.XPathSelectElement("*[@name='IsHoliday']").Attribute("value").Value);

                    //set the start/enddate to the current date

                    if (et.CompareTo(compareDate) > 0) {
                        // A schedule whose EndDateTime is not after compareDate is ignored
                        // entirely.
                        if (isActive) {
                            if (isHoliday) {

                                // Once the schedule has begun, its start and end move to
                                // compareDate's date, keeping their hour and minute and dropping
                                // seconds. So the times of StartDateTime and EndDateTime give the
                                // daily window, and an end time earlier than the start time leaves
                                // an empty window. Otherwise the dates stay and the offsets count
                                // from StartDateTime's own date. Offsets are never negative, so
                                // such a schedule matches at most when compareDate equals
                                // StartDateTime exactly.
                                if (st.CompareTo(compareDate) < 0 || !startTime) {
                                    st = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, st.Hour, st.Minute, 0);
                                    et = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, et.Hour, et.Minute, 0);
                                }
                                else
                                    systemDayOfWeek = DayOfWeek.Sunday;

                                //set up for days of week

                                bool[] conditions = new bool[7];
                                conditions[0] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EverySu']").Attribute("value").Value);//EverySu
                                conditions[1] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryMo']").Attribute("value").Value);//EveryMo
                                conditions[2] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryTu']").Attribute("value").Value);//EveryTu
                                conditions[3] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryWe']").Attribute("value").Value);//EveryWe
                                conditions[4] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryTh']").Attribute("value").Value);//EveryTh
                                conditions[5] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryFr']").Attribute("value").Value);//EveryFr
                                conditions[6] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EverySa']").Attribute("value").Value);//EverySa                        
                                int[] startDateAdd = new int[0];

                                //a switch just to assign weekday
                                switch (systemDayOfWeek) {
                                    // startDateAdd[i] is the number of days from compareDate's
                                    // date forward to weekday i, indexed like conditions (0 =
                                    // Sunday). For example, on a Wednesday it is 4,5,6,0,1,2,3, so
                                    // EveryMo gives 5.
                                    case DayOfWeek.Sunday:
                                        startDateAdd = new int[7] { 0, 1, 2, 3, 4, 5, 6 };
                                        break;
                                    case DayOfWeek.Monday:
                                        startDateAdd = new int[7] { 6, 0, 1, 2, 3, 4, 5 };
                                        break;
                                    case DayOfWeek.Tuesday:
                                        startDateAdd = new int[7] { 5, 6, 0, 1, 2, 3, 4 };
                                        break;
                                    case DayOfWeek.Wednesday:
                                        startDateAdd = new int[7] { 4, 5, 6, 0, 1, 2, 3 };
                                        break;
                                    case DayOfWeek.Thursday:
                                        startDateAdd = new int[7] { 3, 4, 5, 6, 0, 1, 2 };
                                        break;
                                    case DayOfWeek.Friday:
                                        startDateAdd = new int[7] { 2, 3, 4, 5, 6, 0, 1 };
                                        break;
                                    case DayOfWeek.Saturday:
                                        startDateAdd = new int[7] { 1, 2, 3, 4, 5, 6, 0 };
                                        break;
                                }

                                //if the selected date is within weekday range
                                if (startTime) {
                                    if (isHoliday) {
                                        for (int i = 0; i < conditions.Length; i++) {
                                            if (conditions[i]) {

                                                // The window was moved to compareDate's date, and
                                                // later offsets lie in the future, so only today's
                                                // weekday (offset 0) can contain compareDate. For
                                                // example, take 8:00 AM to 5:00 PM with EveryMo,
                                                // checked on a Monday at 9:10 AM: the window is that
                                                // Monday from 8:00 AM to 5:00 PM, so it matches.
                                                if (compareDate.CompareTo(st.AddDays(startDateAdd[i])) >= 0 && compareDate.CompareTo(et.AddDays(startDateAdd[i])) <= 0) {
                                                    if (startTime) {
                                                        //no need for changing st because it was set to the current date earlier (see above)
                                                        return true;
                                                    }
                                                }
                                            }
                                        }

                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                errorMessage = "Error5:" + e.Message;
                output = new DateTime(1974, 2, 7); ;
                return false;
            }
            return false;
        }
        /// <summary>
        /// Is a subfunction, will determine if there are any active schedules that remove the schedule from running on the selected day.
        /// </summary>
        /// <param name="scheduleList"></param>
        /// <param name="startTime"></param>
        /// <returns></returns>
        private bool checkDailySchedule(XElement scheduleList, bool startTime) {
            try {
                //create ref, x element list of every active schedule
                IEnumerable<XElement> allItems =
                       from obj in scheduleList.Descendants()
                       where obj.Name.LocalName == "ref" && obj.Attribute("of").Value == "/schedule"
                       select obj;

                foreach (XElement item in allItems) {
                    //creates start/end datetimes                    
                    DateTime st = DateTime.ParseExact(item.XPathSelectElement("*[@name='StartDateTime']").Attribute("value").Value, "M/d/yyyy h:mm:ss tt", null); //StartDateTime
                    DateTime et = DateTime.ParseExact(item.XPathSelectElement("*[@name='EndDateTime']").Attribute("value").Value, "M/d/yyyy h:mm:ss tt", null); //EndDateTime

                    //set up for switch
                    DayOfWeek systemDayOfWeek = compareDate.DayOfWeek;
                    bool isActive = Convert.ToBoolean(item.XPathSelectElement("*[@name='IsActive']").Attribute("value").Value);
                    bool isHoliday = Convert.ToBoolean(item.XPathSelectElement("*[@name='IsHoliday']").Attribute("value").Value);

                    //set the start/enddate to the current date

                    if (et.CompareTo(compareDate) > 0) {
                        // Holiday schedules are left to checkForDailyIsHoliday; only active
                        // schedules without IsHoliday count here.
                        if (isActive && !isHoliday) {
                            // The window rules are the same as in checkForDailyIsHoliday: the
                            // window moves to compareDate's date once the schedule has begun, and
                            // a schedule not yet begun matches only at its exact StartDateTime.
                            if (st.CompareTo(compareDate) < 0 || !startTime) { 
                                st = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, st.Hour, st.Minute, 0);
                                et = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, et.Hour, et.Minute, 0);
                            }
                            else
                                systemDayOfWeek = DayOfWeek.Sunday;

                            //set up for days of week

                            bool[] conditions = new bool[7];
                            conditions[0] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EverySu']").Attribute("value").Value);//EverySu
                            conditions[1] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryMo']").Attribute("value").Value);//EveryMo
                            conditions[2] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryTu']").Attribute("value").Value);//EveryTu
                            conditions[3] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryWe']").Attribute("value").Value);//EveryWe
                            conditions[4] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryTh']").Attribute("value").Value);//EveryTh
                            conditions[5] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EveryFr']").Attribute("value").Value);//EveryFr
                            conditions[6] = Convert.ToBoolean(item.XPathSelectElement("*[@name='EverySa']").Attribute("value").Value);//EverySa                        
                            int[] startDateAdd = new int[0];

                            //a switch just to assign weekday
                            switch (systemDayOfWeek) {
                                case DayOfWeek.Sunday:
                                    startDateAdd = new int[7] { 0, 1, 2, 3, 4, 5, 6 };
                                    break;
                                case DayOfWeek.Monday:
                                    startDateAdd = new int[7] { 6, 0, 1, 2, 3, 4, 5 };
                                    break;
                                case DayOfWeek.Tuesday:
                                    startDateAdd = new int[7] { 5, 6, 0, 1, 2, 3, 4 };
                                    break;
                                case DayOfWeek.Wednesday:
                                    startDateAdd = new int[7] { 4, 5, 6, 0, 1, 2, 3 };
                                    break;
                                case DayOfWeek.Thursday:
                                    startDateAdd = new int[7] { 3, 4, 5, 6, 0, 1, 2 };
                                    break;
                                case DayOfWeek.Friday:
                                    startDateAdd = new int[7] { 2, 3, 4, 5, 6, 0, 1 };
                                    break;
                                case DayOfWeek.Saturday:
                                    startDateAdd = new int[7] { 1, 2, 3, 4, 5, 6, 0 };
                                    break;
                            }

                            //if the selected date is within weekday range
                            if (startTime && !isHoliday) {
                                for (int i = 0; i < conditions.Length; i++) {
                                    if (conditions[i]) {

                                        if (compareDate.CompareTo(st.AddDays(startDateAdd[i])) >= 0 && compareDate.CompareTo(et.AddDays(startDateAdd[i])) <= 0) {
                                            // The result is the start of today's window, not the
                                            // step time, so in the example above a match at 9:10
                                            // AM returns 8:00 AM. In the main scan, the previous
                                            // step either had no daily match or was blocked by a
                                            // holiday.
                                            output = st.AddDays(startDateAdd[i]);
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                errorMessage = "Error7:" + e.Message;
                output = new DateTime(1974, 2, 7);
                return false;
            }
            return false;
        }
    }
}
