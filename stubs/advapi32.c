/* Plain stand-in for the Windows service manager's SetServiceStatus (advapi32): there is no service
 * manager on machines that are not Windows, so the status is accepted and nothing else happens. */
int SetServiceStatus(void *handle, void *status)
{
    return 1;
}
