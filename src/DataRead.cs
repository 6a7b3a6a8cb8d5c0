/*
 * Declares an event-handler delegate taking a sender and event arguments.
 */
using System;

namespace RVServerService
{
    public delegate void DataRead(Object sender, EventArgs e);
}
