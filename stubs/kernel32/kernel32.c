/* Stand-in for the two Windows console functions (Kernel32) that Distropine calls. Linux has no
   console window: the control handler is accepted and never called, and there is no window. */
int SetConsoleCtrlHandler(void *handler, int add)
{
	(void)handler;
	(void)add;
	return 1;
}

void *GetConsoleWindow(void)
{
	return 0;
}
