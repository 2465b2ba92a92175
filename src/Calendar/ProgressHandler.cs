/*
 * Delegate type for progress callbacks that receive a sender object and elapsed-event arguments.
 */
using System;

namespace Calendar
{
    public delegate void ProgressHandler(Object obj, ElapsedEventArgs progressArgs);
}
