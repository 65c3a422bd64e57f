/* Stand-in for Windows' ole32.dll under Mono (libole32.so): there is no COM here, so no OLE message
   filter is registered; the call succeeds and reports no previous filter. */
int CoRegisterMessageFilter(void *newFilter, void **oldFilter) { if (oldFilter) *oldFilter = 0; return 0; }
