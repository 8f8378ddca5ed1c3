/*
 * Implements the IUSCombineCB callback used while combining files: each buffer call counts a
 * frame, adds its length to a running total and raises ProgressChanged with the frame count.
 */
using System;

using System.Windows.Controls;

using UsabilityStudio.Classes;// Add to access IUSCombineCB

namespace UsabilityStudio {
	public class MyCallback : IUSCombineCB { // Come from Classes.IUSCombineCB
		int frameCount;
		long lTotalLength;
		DateTime startTime;
		
		public EventHandler ProgressChanged = null; // Event handler to use for progress when combining file
		ProgressBar progress = null;
		
		public MyCallback() {
			frameCount = 0;
			lTotalLength = 0;
			progress = null;
		}
		
		// Constructor
		public MyCallback(ref ProgressBar p) {
			frameCount = 0;
			lTotalLength = 0;
			
			progress = p;
			progress.Minimum = 0;
			progress.Maximum = 100;
		}
  
		// Destructor
		~MyCallback() {
		}
  
		//Callback Method
		public int BufferCB(string FileName, double SampleTime, IntPtr buffer, int bufferLen, ProgressBar prog) {
			ProgressChangedEventArgs args;
			
			// The start time is taken only on the first buffer, so it marks when combining began.
			if ( 0 == frameCount ) { startTime = System.DateTime.Now; }
			frameCount++;
	  
			lTotalLength += bufferLen;

			if (null != ProgressChanged) {
				// Value is the running frame count, not a percentage: after the third buffer it is
				// 3.
				args = new ProgressChangedEventArgs(frameCount);
				ProgressChanged(this, args);
			}
			
			return 0;
		}
	}
	
	public class ProgressChangedEventArgs : EventArgs {
		public int Value;
		
		public ProgressChangedEventArgs(int Val) {
			Value = Val;
		}
	}
}
