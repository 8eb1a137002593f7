/*
 * Declares two button events, Initialize taking a capture device string, and Close.
 */
using System;

namespace Agent.Common
{
    public interface ICameraButton
    {
        event EventHandler ButtonOne;

        event EventHandler ButtonTwo;

        void Initialize(string captureDevice);

        void Close();
    }
}
