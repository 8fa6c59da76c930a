/* Stand-in for the two functions of the Windows multimedia timer API (winmm.dll) that
   BandwidthLimiter calls. Timer resolution means nothing on Linux, so both do nothing and
   report success (TIMERR_NOERROR). The test project builds this as winmm.dll.so. */
unsigned int timeBeginPeriod(unsigned int period) { (void)period; return 0; }
unsigned int timeEndPeriod(unsigned int period) { (void)period; return 0; }
