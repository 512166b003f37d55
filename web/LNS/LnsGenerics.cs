/*
 * Tracks addresses that are read and written through a WCF driver client, and keeps them in the
 * ASP.NET application cache under "LnsCallList" with their last read values. Addresses are strings
 * of the form "type~a.b.c" or "type~a.b.c.d", parsed by LnsUrlAddress. GetLnsCall finds or adds an
 * address and reads it at once, and RunCallList re-reads the addresses flagged NeedsUpdate. After
 * enough reads, RunCallList saves the whole list as XML in a Settings row, which LnsCallList
 * reloads when the cache entry is empty. GetLnsValue also tracks devices (channel plus device) in
 * two more cache lists. Repeated failed reads move a device onto the bad list, where CanCallDevice
 * holds it back until its CanCall check releases it by count or by time. All state shared across
 * requests lives in these cache entries; an instance itself holds only its driver client.
 */
using System;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

using Driver = LnsDriverService;


namespace LNS
{
    public class clsLnsGenerics
    {
        /// <summary>
        /// Each clsLnsGenerics instance creates its own client, and every driver read and write in
        /// this class goes through it.
        /// </summary>
        public Driver.WcfServiceClient driver = new Driver.WcfServiceClient();

        #region Cache List
        /// <summary>
        /// Serialized by XmlSerializer as part of LnsCallListHolder, so its public fields form the
        /// stored XML. Value stays "--" until a read succeeds.
        /// </summary>
        public class LnsUrlAddress
        {
            public string Value = "--";
            public string Channel;
            public string Device;
            public string Fb;
            public string Nv;
            public string Cp;
            public int CallType;
            public bool IsSql;
            public bool NeedsUpdate;

            public LnsUrlAddress()
            {
            }

            /// <summary>
            /// Any string containing "=" is only marked IsSql and left unparsed, with CallType 0.
            /// Otherwise the text before "~" becomes CallType (a non-numeric prefix leaves 0), and
            /// the text after it is split on dots by type. For example, "2~c.d.n.p" gives Channel
            /// c, Device d, Nv n and Cp p. A string without "~", or with fewer dot parts than its
            /// type needs, throws IndexOutOfRangeException out of the constructor.
            /// </summary>
            public LnsUrlAddress(string s)
            {
                if (s.Contains("="))
                {
                    IsSql = true;
                    return;
                }
                try
                {
                    CallType = Convert.ToInt32(s.Split('~')[0]);
                }
                catch (Exception)
                {
                }

               string callAddress = s.Split('~')[1];
                
                // A CallType outside 1 to 4 leaves every part null.
                switch (CallType)
                {
                    case 1:
                        Channel = callAddress.Split('.')[0];
                        Device = callAddress.Split('.')[1];
                        Nv = callAddress.Split('.')[2];
                        break;
                    case 2:
                        Channel = callAddress.Split('.')[0];
                        Device = callAddress.Split('.')[1];
                        Nv = callAddress.Split('.')[2];
                        Cp = callAddress.Split('.')[3];
                        break;
                    case 3:
                        Channel = callAddress.Split('.')[0];
                        Device = callAddress.Split('.')[1];
                        Fb = callAddress.Split('.')[2];
                        Cp = callAddress.Split('.')[3];
                        break;
                    case 4:
                        Channel = callAddress.Split('.')[0];
                        Device = callAddress.Split('.')[1];
                        Cp = callAddress.Split('.')[2];
                        break;
                }
            }

            /// <summary>
            /// Rebuilds the address from the parsed parts. Dot parts beyond those the type uses are
            /// dropped, so "1~a.b.c.d" reads back as "a.b.c". That mismatch is why GetLnsCall
            /// compares FullLnsAddress with its input.
            /// </summary>
            public string CallAddress
            {
                get 	
                {
                    switch (CallType)
                    {
                        case 1: return Channel + "." + Device + "." + Nv;
                        case 2: return Channel + "." + Device + "." + Nv + "." + Cp;
                        case 3: return Channel + "." + Device + "." + Fb + "." + Cp;
                        case 4: return Channel + "." + Device + "." + Cp;
                        default: return "";
                    }
                }
            }

            /// <summary>
            /// This is the key GetLnsCall matches on, for example "3~a.b.f.p". An IsSql or
            /// unknown-type address gives "0~".
            /// </summary>
            public string FullLnsAddress
            {
                get { return CallType.ToString() + "~" + CallAddress; }
            }
            
        }

        /// <summary>
        /// Failure bookkeeping for one channel and device pair, shared by every address on that
        /// pair. The timer starts when the object is created and restarts whenever CanCall releases
        /// it.
        /// </summary>
        public class LnsDevice
        {
            public LnsUrlAddress Address;
            public LnsDevice(LnsUrlAddress callAddress)
            {
                Address = callAddress;
                startTimeStamp = DateTime.Now;
            }

            DateTime startTimeStamp;

            /// <summary>
            /// Adds BadDeviceExpiration minutes to the start time. A missing key converts to 0, so
            /// the device expires at once. A non-numeric value falls back to a fixed date long
            /// past, so the time test in CanCall is always met.
            /// </summary>
            public DateTime ExperationDate
            {
                get 
                {
                    try
	                {
                        return startTimeStamp.AddMinutes(Convert.ToDouble(ConfigurationManager.AppSettings["BadDeviceExpiration"]));
	                }
	                catch (Exception)
	                {
                        return new DateTime(1974,2,7);
	                }

            }
            }

            /// <summary>
            /// Read from configuration on every access. A missing key converts to 0 and a
            /// non-numeric value falls back to 50.
            /// </summary>
            public int BadCallThreshold
            {
                get 
                {
                    try
                    {
                        return Convert.ToInt32(ConfigurationManager.AppSettings["RetryBadDeviceCount"]);
                    }
                    catch (Exception)
                    {
                        return 50;
                    }

                }
            }

            /// <summary>
            /// The channel and device key used to match devices in both lists. Addresses that
            /// differ only in their Nv, Fb or Cp part share one entry.
            /// </summary>
            public string UnuiqeName
            {
                get { return Address.Channel + "." + Address.Device; }
            }

            int badCallCount;

            public void IncreaseBadCallCount()
            {
                badCallCount++;
            }

            int errorIncrement;
            /// <summary>
            /// Counts failed reads in a row and returns true once the count exceeds
            /// SendToBadDeviceListCount, then restarts from zero. With a setting of 3, failures 1
            /// to 3 return false and the 4th returns true. A missing key means the first failure
            /// returns true. A non-numeric value throws, which GetLnsValue turns into "Driver is
            /// Off".
            /// </summary>
            public bool ErrorUpdate()
            {
                errorIncrement++;
                if (errorIncrement > Convert.ToInt32(ConfigurationManager.AppSettings["SendToBadDeviceListCount"]))
                {
                    errorIncrement = 0;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Called after a good read. It clears only the failure streak, not badCallCount.
            /// </summary>
            public void CleanSlate()
            {
                errorIncrement = 0;
            }

            /// <summary>
            /// This getter has side effects. When the bad count exceeds BadCallThreshold or the
            /// expiry time has passed, it zeroes the count, restarts the timer and returns true.
            /// With a threshold of 50, the 51st blocked attempt passes.
            /// </summary>
            public bool CanCall
            {
                get
                {
                    if (badCallCount > BadCallThreshold || DateTime.Now > ExperationDate)
                    {
                        badCallCount = 0;
                        startTimeStamp = DateTime.Now;
                        return true;
                    }
                    return false;
                }
            }

        }

        

        /// <summary>
        /// The unit that is cached and saved to the Settings table. IsRunning guards RunCallList
        /// against overlapping runs, and RunCount counts reads since the last save.
        /// </summary>
        public class LnsCallListHolder
        {
            public bool IsRunning;
            public int RunCount;
            public List<LnsUrlAddress> List = new List<LnsUrlAddress>();
        }

        #endregion

        /// <summary>
        /// Looks in the application cache first, then in the saved Settings row, and finally falls
        /// back to a new empty holder. Whatever it finds is inserted into the cache with no expiry.
        /// Callers lock on the returned objects, which serializes them only while the cache keeps
        /// returning the same instance. On any exception, for example when there is no current
        /// HttpContext, it returns a new holder that is not cached, so changes made to it are lost.
        /// </summary>
        public LnsCallListHolder LnsCallList
        {
            get
            {
                try
                {
                    LnsCallListHolder callHolder;
                    callHolder = (LnsCallListHolder)HttpContext.Current.Cache["LnsCallList"];
                    if (callHolder == null)
                    {
                        callHolder = SqlCallList;
                        if (callHolder == null)
                        {
                            HttpContext.Current.Cache.Insert("LnsCallList", new LnsCallListHolder());
                            callHolder = (LnsCallListHolder)HttpContext.Current.Cache["LnsCallList"];
                        }
                        else
                        {
                            HttpContext.Current.Cache.Insert("LnsCallList", callHolder);
                        }
                    }
                    return callHolder;

                }
                catch
                {
                    return new LnsCallListHolder();
                }
            }
            
        }

        /// <summary>
        /// Reading returns the deserialized list from the Settings row with the property name
        /// AppCacheList. It returns null when no such row exists or when the last row read fails to
        /// parse. If opening or querying fails, the inner catch leaves holder as the empty one
        /// created first, so the caller gets an empty list instead of null.
        /// </summary>
        LnsCallListHolder SqlCallList
        {
            get
            {
                try
                {
                    LnsCallListHolder holder = new LnsCallListHolder();
                    using (System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection())
                    {
                        myConnection.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];

                        string cmd = @"Select PropertyXmlValue from Settings where PropertyName = 'AppCacheList' AND MfgId = 195 AND ProductId = 80";
                        System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(cmd, myConnection);

                        try
                        {
                            myConnection.Open();
                            System.Data.SqlClient.SqlDataReader objRead = myCommand.ExecuteReader();

                            if (objRead.HasRows)
                            {
                                while (objRead.Read())
                                {
                                    try
                                    {

                                    
                                    // XDocument.Parse rejects malformed text before the serializer
                                    // runs, and either failure lands in the catch that sets holder
                                    // to null.
                                    using (XmlReader x = XDocument.Parse(objRead.GetValue(0).ToString()).CreateReader())
                                    {
                                        XmlSerializer xSer = new XmlSerializer(typeof(LnsCallListHolder));
                                        holder = (LnsCallListHolder)xSer.Deserialize(x);
                                        if (holder != null)
                                        {
                                            // A saved list may carry IsRunning true and a
                                            // RunCount. Both are reset so that RunCallList is not
                                            // blocked after a reload.
                                            holder.IsRunning = false;
                                            holder.RunCount = 0;
                                        }
                                    }
                                    }
                                    catch (Exception)
                                    {
                                        holder = null;
                                    }
                                }
                            }
                            else
                            {
                                holder = null;
                            }
                            objRead.Close();
                            objRead.Dispose();
                        }
                        catch
                        {
                        }

                        finally
                        {
                            //close the connection if it's still open...
                            try
                            {
                                myCommand.Dispose();
                                myConnection.Dispose();
                            }
                            catch
                            {
                            }
                        }

                        return holder;
                    }
                }
                catch
                {
                }
                return null;
            }
            // Writing serializes the holder and updates the existing AppCacheList row, or inserts
            // one when none exists. A null or empty list returns early, so it never overwrites a
            // saved list. Every error is swallowed, so a failed save is silent.
            set
            {
                try
                {
                    if (value == null || value.List.Count == 0) return;
                    StringWriter xWriter = new StringWriter(CultureInfo.InvariantCulture);
                    XmlSerializer ser = new XmlSerializer(value.GetType());
                    ser.Serialize(xWriter, value);

                    using (System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection())
                    {
                        myConnection.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["connDradaDor"];

                        string cmd = @"SELECT ID FROM Settings WHERE PropertyName = 'AppCacheList' AND MfgId = 195 AND ProductId = 80";

                        System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(cmd, myConnection);

                        try
                        {
                            myConnection.Open();
                            System.Data.SqlClient.SqlDataReader objRead = myCommand.ExecuteReader();

                            if (objRead.HasRows)
                            {
                                string id = "";
                                // If several matching rows exist, the last ID read is the one
                                // updated.
                                while (objRead.Read())
                                {
                                    id = objRead.GetValue(0).ToString();
                                }

                                objRead.Close();

                                cmd = @"Update Settings set PropertyXmlValue = @x where ID = @id";

                                myCommand = new System.Data.SqlClient.SqlCommand(cmd, myConnection);
                                // The serialized text is sent as an xml typed parameter.
                                myCommand.Parameters.Add("@x", SqlDbType.Xml).Value = xWriter.ToString();
                                myCommand.Parameters.AddWithValue("@id", id);
                                myCommand.ExecuteNonQuery();

                            }
                            else
                            {
                                objRead.Close();

                                cmd = @"Insert INTO Settings (PropertyName, PropertyXmlValue, PropertyDataType, MfgId, ProductId) values ('AppCacheList',@x,'XML',195, 80)";

                                myCommand = new System.Data.SqlClient.SqlCommand(cmd, myConnection);
                                myCommand.Parameters.Add("@x", SqlDbType.Xml).Value = xWriter.ToString();
                                myCommand.ExecuteNonQuery();
                            }
                            objRead.Dispose();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            //close the connection if it's still open...
                            try
                            {
                                myCommand.Dispose();
                                myConnection.Dispose();
                            }
                            catch
                            {
                            }
                        }

                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sends overrideValue to the driver for this address and returns the driver's reply text.
        /// Any exception returns "Driver is Off" instead of throwing. It does not change
        /// call.Value.
        /// </summary>
        public string SendValue(LnsUrlAddress call, string overrideValue)
        {
            try
            {
                return driver.SetValue(call.CallType, call.CallAddress, overrideValue);
            }
            catch
            {
                return "Driver is Off";
            }
        }

        /// <summary>
        /// Returns the cached entry whose FullLnsAddress equals address. Otherwise it parses a new
        /// entry, reads its value at once and returns it. Only an address that reads back unchanged
        /// is added, so IsSql or over-long addresses are parsed and read again on every call. The
        /// driver read runs while the list lock is held, so other GetLnsCall callers wait for it. A
        /// malformed address throws from the LnsUrlAddress constructor to the caller.
        /// </summary>
        public LnsUrlAddress GetLnsCall(string address)
        {
            lock (LnsCallList.List)
            {
                //See if the list already has this address in list...
                foreach (var call in LnsCallList.List.Where(call => call.FullLnsAddress == address))
                {
                    return call;
                }

                //Add Call if not in list (only an address that reads back the same, so that it is found again)...
                LnsUrlAddress newCall = new LnsUrlAddress(address);
                if (newCall.FullLnsAddress == address)
                    LnsCallList.List.Add(newCall);
                GetLnsValue(newCall);
                return newCall;
            }
        }

        /// <summary>
        /// Re-reads every address flagged NeedsUpdate, and saves the list to the database after
        /// enough reads.
        /// </summary>
        public void RunCallList()
        {
            bool run;
            // Testing and setting IsRunning under one lock lets only one caller run; any
            // concurrent caller finds it true and returns without doing anything.
            lock (LnsCallList)
            {
                run = !LnsCallList.IsRunning;
                LnsCallList.IsRunning = true;
            }
            if (run)
            {
                List<LnsUrlAddress> calls;
                // The flagged entries are copied under the lock so that the slow driver reads run
                // without holding it.
                lock (LnsCallList.List)
                    calls = LnsCallList.List.Where(call => call.NeedsUpdate).ToList();
                foreach (var call in calls)
                {
                    GetLnsValue(call);
                    LnsCallList.RunCount++;
                }
                
                // IsRunning is cleared before the save, so another run may start while the save is
                // in progress.
                LnsCallList.IsRunning = false;
                try
                {
                    // The check happens once, after the run. With UpdateCountStoreCache set to
                    // 100, the save happens at the end of the run in which the 101st read occurs.
                    // A missing key converts to 0, so any run with one read saves, while a
                    // non-numeric value throws into the empty catch and nothing is saved.
                    if (LnsCallList.RunCount > Convert.ToDouble(ConfigurationManager.AppSettings["UpdateCountStoreCache"]))
                    {
                        LnsCallList.RunCount = 0;
                        // Holding the list lock during serialization keeps GetLnsCall from adding
                        // entries halfway through.
                        lock (LnsCallList.List)
                            SqlCallList = LnsCallList;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads one address through its device's failure state. If the device is blocked, Value
        /// becomes "Offline" and its bad count goes up. If the reply contains "error" or "?" in any
        /// case, the old Value is kept and the failure streak grows. A good reply is stored and the
        /// streak is cleared. Any exception sets "Driver is Off", and NeedsUpdate is cleared on
        /// every path.
        /// </summary>
        public void GetLnsValue(LnsUrlAddress call)
        {
            try
            {
                LnsDevice device = GetLnsDevice(call);
                if (CanCallDevice(device))
                {

                    string v = driver.GetValue(call.CallType, call.CallAddress);
                    if (v.ToLower().Contains("error") || v.ToLower().Contains("?"))
                    {
                        if (device.ErrorUpdate())
                        {
                            // AddDeviceToBadList returns the entry already listed under the same
                            // name when there is one, so the count goes to the instance that
                            // CanCallDevice checks.
                            AddDeviceToBadList(device).IncreaseBadCallCount();
                        }
                    }
                    else
                    {
                        call.Value = v;
                        device.CleanSlate();
                    }
                }
                else
                {
                    call.Value = "Offline";
                        // Each blocked attempt raises the bad count, so a device comes back after
                        // more than BadCallThreshold attempts even before its expiry time.
                        AddDeviceToBadList(device).IncreaseBadCallCount();
                }


            }
            catch
            {
                call.Value = "Driver is Off";
            }
            call.NeedsUpdate = false;
        }


        #region Device List
        /// <summary>
        /// Devices currently held back from the driver. It uses the same cache pattern as
        /// LnsDeviceList: it is created empty on first use, and a new unsaved list is returned if
        /// the cache cannot be reached.
        /// </summary>
        public List<LnsDevice> BadLnsDeviceList
        {
            get 
            {
                try
                {
                    List<LnsDevice> devices;
                    devices = (List<LnsDevice>)HttpContext.Current.Cache["BadLnsDeviceList"];
                    if (devices == null)
                    {
                        HttpContext.Current.Cache.Insert("BadLnsDeviceList", new List<LnsDevice>());
                        devices = (List<LnsDevice>)HttpContext.Current.Cache["BadLnsDeviceList"];
                    }
                    return devices;

                }
                catch
                {
                    return new List<LnsDevice>();
                }

            }
        }

        /// <summary>
        /// Every device seen so far, matched by UnuiqeName. Entries are only ever added here.
        /// </summary>
        public List<LnsDevice> LnsDeviceList
        {
            get
            {
                try
                {
                    List<LnsDevice> devices;
                    devices = (List<LnsDevice>)HttpContext.Current.Cache["LnsDeviceList"];
                    if (devices == null)
                    {
                        HttpContext.Current.Cache.Insert("LnsDeviceList", new List<LnsDevice>());
                        devices = (List<LnsDevice>)HttpContext.Current.Cache["LnsDeviceList"];
                    }
                    return devices;

                }
                catch
                {
                    return new List<LnsDevice>();
                }
            }
        }

        /// <summary>
        /// Builds a candidate first and returns an existing device with the same channel and device
        /// if there is one. Otherwise it registers the candidate, so the address of the first call
        /// seen stays on the device.
        /// </summary>
        public LnsDevice GetLnsDevice(LnsUrlAddress call)
        {
            LnsDevice newDevice = new LnsDevice(call);
            lock (LnsDeviceList)
            {
                foreach (var device in LnsDeviceList.ToList())
                {
                    if (device.UnuiqeName == newDevice.UnuiqeName) return device;
                }

                LnsDeviceList.Add(newDevice);
                return newDevice;
            }
        }

        /// <summary>
        /// Adds the device unless one with the same name is already listed, and returns the listed
        /// instance either way.
        /// </summary>
        public LnsDevice AddDeviceToBadList(LnsDevice newDevice)
        {
            lock (BadLnsDeviceList)
            {
                foreach (var device in BadLnsDeviceList.ToList())
	            {
                    if(newDevice.UnuiqeName == device.UnuiqeName) return device;
	            }

                BadLnsDeviceList.Add(newDevice);
                return newDevice;
            }
        }

        /// <summary>
        /// A device not on the bad list may always be called. A listed device is released, and
        /// removed from the list, only when its CanCall check passes. Otherwise it stays blocked.
        /// The lock covers the whole loop, including the removal.
        /// </summary>
        public bool CanCallDevice(LnsDevice device)
        {
            lock (BadLnsDeviceList)
            foreach (var d in BadLnsDeviceList.ToList())
            {
                if (d.UnuiqeName == device.UnuiqeName)
                {
                    if (d.CanCall)
                    {
                        BadLnsDeviceList.Remove(d);
                        return true;
                    }
                    return false;
                }
            }

            return true;
        }

        #endregion
    }

}
