using System;
using System.Diagnostics;
using System.Reflection;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for Location.
	/// </summary>
	public class Location
	{
		public string m_sLocation;

		public Location()
		{
			StackTrace st = new StackTrace(true);

			if (st.FrameCount > 0)
			{
			
				StackFrame frame = st.GetFrame(0);

				MethodBase mi = frame.GetMethod();

				// Frame 0 is this constructor, so it is skipped to report the method that created
				// the Location.
				if (mi.Name == ".ctor" && mi.DeclaringType.Name == "Location")
				{
					frame = st.GetFrame(1);

					mi = frame.GetMethod();
				}

				// The result looks like "Type: signature". Nested type names contain "+", which is
				// replaced with "." here and in every method below.
				m_sLocation = String.Format("{0}: {1}", mi.DeclaringType, mi).Replace("+", ".");
			}
			else
			{
				m_sLocation = "Unknown";
			}
		}

		public Location(string sLocation)
		{
			m_sLocation = sLocation;
		}

		/// <summary>
		/// GetLevel adds its own frame. Level 0 is GetLevel, 1 is this constructor, and 2 is the
		/// code that wrote new Location(2).
		/// </summary>
		public Location(int nLevelIndex)
		{
			m_sLocation = Location.GetLevel(nLevelIndex);
		}

		public override string ToString()
		{
			return m_sLocation;
		}

		public static implicit operator string(Location location)
		{
			return location.ToString();
        }

        /* This method given the stack trace and index within gives me the location at that level.
         * just like the current location this method gives me the location
         * having the name of the class and the name of the method it was called
        */
        public static string GetLevel(int nLevelIndex)
        {
            StackTrace st = new StackTrace(false);

            if (st.FrameCount > nLevelIndex)
            {
                StackFrame frame = st.GetFrame(nLevelIndex);

                return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
            }
            else
            {
                StackFrame frame = st.GetFrame(st.FrameCount - 1); // "Main" frame
                return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
            }
        }

        /* This method returns a string representing the name of the current class and method 
         * where this method is called. Stack trace consisting of Here (0), to (1) or the level up (2),
         * constructor (3), main (4)
         */
        public static string Here
        {
            get
            {
                StackTrace st = new StackTrace(false);

                if (st.FrameCount > 1)
                {
                    StackFrame frame = st.GetFrame(1);

                    return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
                }
                else
                {
                    StackFrame frame = st.GetFrame(st.FrameCount - 1); // "Main" frame
                    return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
                }
            }
        }

        /* This method returns a string representing the name of the current class and method 
         * that calls this method. Stack trace consisting of Here (0), to (1) or the level up (2),
         * constructor (3), main (4)
         */
        public static string OneLevelUp
        {
            get
            {
                StackTrace st = new StackTrace(false);

                if (st.FrameCount > 2)
                {
                    StackFrame frame = st.GetFrame(2);

                    return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
                }
                else
                {
                    StackFrame frame = st.GetFrame(st.FrameCount - 1); // "Main" frame
                    return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
                }
            }
        }

        /* This method returns a string representing the name of the current level two level up
         * from the point where this method is called. This method returns a string
         * representing the name of the current class and method 
         * that calls this method. Stack trace consisting of Here (0), to (1) or the level up (2),
         * constructor (3), main (4)
         */
        public static string TwoLevelsUp
        {
            get
            {
                StackTrace st = new StackTrace(false);

                if (st.FrameCount > 3)
                {
                    StackFrame frame = st.GetFrame(3);

                    return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
                }
                else
                {
                    StackFrame frame = st.GetFrame(st.FrameCount - 1); // "Main" frame
                    return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
                }
            }
        }

        /* This method returns a string representing the name of the current  three levels up the 
         * current stack trace from where this method is called. 
         * Stack trace consisting of Here (0), to (1) or the level up (2),
         * constructor (3), main (4)
         */
        public static string ThreeLevelsUp
        {
            get
            {
                StackTrace st = new StackTrace(false);

                if (st.FrameCount > 4)
                {
                    StackFrame frame = st.GetFrame(4);

                    return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
                }
                else
                {
                    StackFrame frame = st.GetFrame(st.FrameCount - 1); // "Main" frame
                    return String.Format("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name).Replace("+", ".");
                }
            }
        }
	}
}
