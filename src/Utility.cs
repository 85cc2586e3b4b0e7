/*
 * Keeps licensing and trial state for the current user in a registry key under HKEY_CURRENT_USER.
 * The key path is stored scrambled in S1 and is unscrambled by name_W before every open. Each
 * public method forwards to a private one that opens the key, reads or writes named values, and
 * closes it again. Some values are stored scrambled (status, owner name), some as raw bytes (a
 * counter and a first-run time) and some as plain strings. Checks can also write: Check_C calls
 * Write_BB when the stored counter holds an unknown value.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace emanual
{
    public class Utility
    {
        /// <summary>
        /// Snapshot of the clock taken once in the constructor; Write_DT stores this instant, not
        /// the time of its own call.
        /// </summary>
        DateTime	currTime;
        /// <summary>
        /// Name that Check_UN compares against and Write_UN stores as the owner; it becomes T when
        /// the environment reports an empty name.
        /// </summary>
        string		userName;

        string		S1 = "LPYKH^MZcZR^QJ^Scqzk|S^LL";			// registry
        /// <summary>
        /// Unlike S1, this and the other value names are given to the registry exactly as written,
        /// without going through name_W.
        /// </summary>
        string		S2 = "ST^LKkJL";							// status
        string		C1 = "CVL^OKwVId";							// ct value
        string		F1 = "FvSZI^ZMvQ";							// file version value
        string		O1 = "UL^ZmQrZ";							// owner  name
        string		T1 = "Bp^fB";								// time bomb
        string		D1 = "DKzVrZ^T";							// day bomb
        string		R1 = "Image";								// registered
        string		T = "Guest";								// default user name
        /// <summary>
        /// Equals the length of cc; loops run from 1 to C0 - 1, so only cc[1] through cc[10] count
        /// as accepted counter values.
        /// </summary>
        int			C0 = 11;
        int[]		cc = new int[11];

        public Utility()
        {
			// Reset value: Check_C rejects any stored counter below 1, so once zero is written the
			// next check fails.
			cc[0] = 0;
			cc[1] = 5123;
			cc[2] = 9847;
			cc[3] = 3415;
			cc[4] = 2485;
			cc[5] = 2476;
			cc[6] = 4665;
			cc[7] = 1871;
			cc[8] = 7023;
			cc[9] = 8435;
			cc[10] = 9944;

			currTime = DateTime.Now;
			userName = Environment.UserName;

			if (userName.Length < 1)
				userName = T;
        }

        public bool CheckS()						// check status
        {
            return Check_S();
        }

        public void WriteS(bool status)
        {
            Write_S(status);
        }

        public bool CheckC()						// check CT
        {
            return Check_C();
        }

        public void WriteC()
        {
             Write_C();
        }

        public bool CheckFV(string fileVersion)  	// check file version
        {
            return Check_FV(fileVersion);       
        }

        public void WriteFV(string fileVersion)    
        {
            Write_FV(fileVersion);       
        }

        public bool CheckUN()						// check user name
        {
            return Check_UN();
        }

        public void WriteUN()
        {
            Write_UN();
        }

        public bool CheckBB()						// check trial version
        {
             return Check_BB();
        }

        public void WriteBB()
        {
             Write_BB(false);
        }

        public DateTime ReadDT()					// read date
        {
            return Read_DT();
        }

        public void WriteDT()						// write date
        {

          Write_DT();
        }

        public bool CheckP(string s)				// check key
        {
            return Check_Pass(s);
        }

        public bool CheckI(string version)			// check registered
        {
           return Check_R1(version);
        }

        public void WriteI( )						// write registered
        {
            Write_R1();
        } 
       
        /// <summary>
        /// A missing key or value gives false; text that Convert.ToBoolean cannot parse throws
        /// FormatException out of the method after the key is closed.
        /// </summary>
        private bool Check_S()                     	// check status
        {
            RegistryKey	Key = null;
			bool all_set= false;
            
            try
            {
                Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
                
                if(Key == null)	return false;

				Object obj = Key.GetValue(S2);

				if (obj != null)
				{
					string ss =  name_W(Convert.ToString(obj));			
                    all_set = Convert.ToBoolean(ss);
				}          
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
           
			return all_set;

        }

        /// <summary>
        /// The value is status.ToString() scrambled by nameW; nameW and name_W apply the same
        /// mapping, so Check_S gets the original text back.
        /// </summary>
        private void Write_S(bool status)            
        {
            RegistryKey	Key = null;

            try
            {
				string s = status.ToString();
                Key = Registry.CurrentUser.CreateSubKey(name_W(S1));
                if(Key != null)	Key.SetValue(S2, nameW(s)); 
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
        }

        /// <summary>
        /// A missing key or missing value counts as valid, a stored value below 1 as invalid, and a
        /// value found in cc[1..10] as valid.
        /// </summary>
        private bool Check_C()
        {
            RegistryKey	Key = null;

            try
            {
				Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
				if (Key == null)	return true;

				int key = 0;

				Object obj = Key.GetValue(C1);
				Key.Close();
                // The value must be a byte array of at least four bytes; otherwise the cast or
                // conversion throws and the empty catch returns false.
                if (obj != null)	key = BitConverter.ToInt32((byte[])obj,0);
				else return true;
				if (key < 1)	return false;

			    for (int i = 1; i < C0; i++)
				{
				   if  (cc[i] == key)	
				   {
					   return true;
				   }
				}

				// A positive value that is not one of cc[1..10] sets the trial flag with force,
				// skipping Write_BB's other tests, before returning false.
				Write_BB(true);

			}
			catch {}

			return false;
        }

        /// <summary>
        /// Moves the stored counter one step along cc. For example, a stored 9847 is found at index
        /// 2, so cc[3] = 3415 is written next.
        /// </summary>
        private void Write_C()
        {
 			int current = 0;
			int key = 0;

            RegistryKey	Key = null;
 
            try
            {
				Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
				if (Key == null)   	current = 0;
				else
				{
					object obj = Key.GetValue(C1);
					Key.Close();
	                // With no stored value, key 3 matches no entry, current stays 0 and becomes 1,
	                // so the first write is cc[1] = 5123.
	                if (obj != null)	key = BitConverter.ToInt32((byte[])obj,0);
					else key = 3;
				}
				for (int i = 1; i < C0; i++)
				{
				   if  (cc[i] == key)	
				   {
					   current = i;
					   break;
				   }
				}
				current++;
				// A stored cc[10] wraps to index 0 and writes zero. A missing key leaves key at 0,
				// which also writes zero.
				if (current >= C0 || key < 1)	current = 0;


                Key = Registry.CurrentUser.CreateSubKey(name_W(S1));

				if (Key != null)
				{
					byte[] msg = BitConverter.GetBytes(cc[current]); 

					Key.SetValue(C1, msg, RegistryValueKind.Binary);
				} 
            }
            finally 
            {
                if(Key != null)	Key.Close();
            } 
        }

        /// <summary>
        /// The version is stored as plain text and compared ignoring case; a missing key or value
        /// gives false.
        /// </summary>
        private bool Check_FV(string fileVersion)	// check file version
        {
            RegistryKey	Key = null;
            bool		v = false;
            
            try
            {
                Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
                
                if(Key == null)	return false;
				Object obj = Key.GetValue(F1);
				string s;

				if (obj != null)
				{
					s = Convert.ToString(obj);
					if (string.Compare(s,fileVersion,true) == 0) v = true;
				}          
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
           
			return v;

        }

        private void Write_FV(string fileVersion)    
        {
            RegistryKey	Key = null;

            try
            {
                Key = Registry.CurrentUser.CreateSubKey(name_W(S1));
                if(Key != null)	Key.SetValue(F1, fileVersion); 
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
        }

        /// <summary>
        /// Passes when no key or no owner value exists; otherwise the unscrambled stored name must
        /// equal userName, ignoring case.
        /// </summary>
        private bool Check_UN()						// check user name
        {
            bool		valid = true;
			RegistryKey	Key = null;
            
            try
            {
                Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
                
                if(Key == null)	return true;
				Object obj = Key.GetValue(O1);
				string s;

				if (obj != null)
				{
                    s = Convert.ToString(obj);
                    s = name_W(s);
					if (string.Compare(s, userName, true) != 0) valid = false;
				}          
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
           
			return valid;
        }

        /// <summary>
        /// Writes only when no owner value exists yet, so the first recorded name is kept and other
        /// users later fail Check_UN.
        /// </summary>
        private void Write_UN()
        {
			bool write = false;
            RegistryKey	Key = null;

            try
            {
				Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
				if (Key == null) write = true;
				else
				{
					Object obj = Key.GetValue(O1);
					if (obj != null) write = false;
					else write = true;
				}

            }
            finally 
            {
                if(Key != null)	Key.Close();
            }

            if (!write)	return;         

            try
            {
                Key = Registry.CurrentUser.CreateSubKey(name_W(S1));
                if(Key != null)	Key.SetValue(O1, nameW(userName)); 
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
        }

        /// <summary>
        /// SetValue(T1, true) stores the string form of true, which Convert.ToBoolean parses back.
        /// </summary>
        private bool Check_BB()
        {            
            RegistryKey	Key = null;
            bool		v = false;
            
            try
            {
                Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
                
                if(Key == null)	return false;
				Object obj = Key.GetValue(T1);

				if (obj != null)
				{
					v = Convert.ToBoolean(obj);
				}          
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
           
			return v;
        }

        /// <summary>
        /// Without force, the flag is set only when the stored owner differs from the current user,
        /// a first-run time exists, and that time's FILETIME lies outside the open range between
        /// the two constants. Force skips all three tests.
        /// </summary>
        private void Write_BB(bool force)
        {
            RegistryKey	Key = null;

            try
            {
				if (!force)
				{
                    if(Check_UN()) return;

					DateTime t;
					t = Read_DT();
					if (t == DateTime.MinValue)	return;		// if never ran before then don't trial it

					int	v = lv();

					// Both bounds are exclusive, so a value equal to either constant still sets
					// the flag.
					if (t.ToFileTime() > 128752092000000000L && 
                        t.ToFileTime() < 130644252000000000L ) return;

				}

                Key = Registry.CurrentUser.CreateSubKey(name_W(S1));
                if(Key != null)	Key.SetValue(T1, true); 
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }         

		}

        /// <summary>
        /// The value is an 8-byte FILETIME converted to local time. DateTime.MinValue is returned
        /// when none is stored and serves callers as the "never recorded" marker.
        /// </summary>
        private DateTime Read_DT()					// read sw run
        {
            DateTime	s = DateTime.MinValue;
            RegistryKey	Key = null;

            try
            {
                Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
                
                if(Key == null)	return s;
				Object obj = Key.GetValue(D1);
 				long	lTime;
				if (obj != null)
				{
					lTime = BitConverter.ToInt64((byte[])obj,0);
					s = DateTime.FromFileTime(lTime);
				}          
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }

			return s;
        }

        /// <summary>
        /// Writes only when Read_DT finds nothing, so the first recorded time is never overwritten.
        /// </summary>
        private void Write_DT()						// write sw run
        {
			DateTime t;
            RegistryKey	Key = null;

            try
            {
                t = Read_DT();

                if (t != DateTime.MinValue)	return;

				byte[] msg = BitConverter.GetBytes(currTime.ToFileTime()); 

                Key = Registry.CurrentUser.CreateSubKey(name_W(S1)); 

                Key.SetValue(D1, msg, RegistryValueKind.Binary); 
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }         
        }

        /// <summary>
        /// Registered means R1 reads true and the stored file version equals version; Check_FV
        /// opens its own handle while this one is still open.
        /// </summary>
        private bool Check_R1(string version)			// check image
        {
            bool		v  = false;
            
             RegistryKey	Key = null;
           
            try
            {

                Key = Registry.CurrentUser.OpenSubKey(name_W(S1));
                if(Key == null)	return false;
				Object obj = Key.GetValue(R1);
				if (obj != null)	v = Convert.ToBoolean(obj);

                if (v && !Check_FV(version))         	// registry verification
                   v = false;

            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
           
			return v;
        }

        /// <summary>
        /// Check_R1 also needs WriteFV to have stored a matching version.
        /// </summary>
        private void Write_R1()        
        {
            RegistryKey	Key = null;

            try
            {
                Key = Registry.CurrentUser.CreateSubKey(name_W(S1));
                if(Key != null)	Key.SetValue(R1, true); 
            }
            finally 
            {
                if(Key != null)	Key.Close();
            }
        }
		
        /// <summary>
        /// s[0] must equal sv() and s[2] must equal lv(); with the values in cc this means "2" at
        /// index 0 and "3" at index 2, and s[1] is never checked.
        /// </summary>
        private bool Check_Pass(string s) 
        {
        
           bool result  = false;
		   
		  	try 
        	{
         
				int s1 = lv();
				int s2 = sv();
				// A null s or one shorter than three characters throws, and the empty catch turns
				// that into false.
				string s3 = s.Substring(0,1);
				string s4 = s.Substring(2,1);
 
				if (s4 == s1.ToString() && s3 == s2.ToString())
				   result = true;	
		
			}
			catch 
			{

			}
			return result;
		}
		
        /// <summary>
        /// Sums cc[1..7] to 29882 and divides by cc[10] = 9944; integer division gives 3.
        /// </summary>
        private int lv()
        {
            int sum = 0;
			try
			{
				 for (int i = 1; i <= 7; i++)
				 sum = sum + cc[i];

				 sum = sum / cc[10];

			}
			catch
			{}
			return sum;
        }
        
        /// <summary>
        /// Adds cc[2] and cc[8] to get 16870, then divides by cc[9] = 8435, giving 2.
        /// </summary>
        private int sv()
        {
            int sum = 0;
			try
			{

				 sum = cc[2] + cc[8];
				 sum = sum / cc[9];
			}
			catch
			{}
			return sum;
        }
  
	    /// <summary>
	    /// 0x7e - (c - 'A') is the same as 0xbf - c, the formula in name_W. For example, 'A'
	    /// becomes '~' and 'B' becomes '}'. Characters below 'A', such as digits and spaces, pass
	    /// through unchanged.
	    /// </summary>
	    private string nameW(string s)
        {
			StringBuilder sb = null;	
			try
			{
		       	sb = new StringBuilder();
				for (int i = 0; i < s.Length; i++)
				{
		 		   if (s[i] >= 'A')
				   {
					   	char ch = (char)(0x7e - (s[i] - 'A'));
						sb.Append(ch);
				   }
			       else
				   {
						sb.Append(s[i]);
				   }
				}
			}
			catch
			{}
			return sb.ToString();
        }

 		/// <summary>
 		/// For characters from 'A' to '~', applying this twice restores the input. A null s throws
 		/// inside the try, so an empty string is returned.
 		/// </summary>
 		private string name_W(string s)
        {
			StringBuilder sb = null;
			
			try
			{
		       	sb = new StringBuilder();
				for (int i = 0; i < s.Length; i++)
				{
		 		   if (s[i] >= 'A')
				   {
					   	char ch = (char)(0xbf - s[i]);
						sb.Append(ch);
				   }
			       else
				   {
						sb.Append(s[i]);
				   }
				}
			}
			catch
			{}
			return sb.ToString();
        }       
    }
}
