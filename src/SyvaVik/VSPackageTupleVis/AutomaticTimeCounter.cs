/*
 * Times a span of work and reports it through the package's Message2Debuggee: a start message when
 * built, then the elapsed milliseconds followed by the same message when stopped.
 */
using System.Diagnostics;

namespace SyvaVik.VSPackageTupleVis
{
    public class AutomaticTimeCounter
    {
        Stopwatch mSW;
        string mMsg;
        VSPackageTupleVisPackage mPkg = null;
        public AutomaticTimeCounter(VSPackageTupleVisPackage pkg, string msg)
        {
            mMsg = msg; mPkg = pkg;
            mPkg.Message2Debuggee("\t\tac start:" + mMsg);
            mSW = new Stopwatch();
            mSW.Start();
        }

        public void Stop()
        {
            // The IsRunning check limits the end message to one report, so a later Stop call,
            // including the one from the finalizer, sends nothing more.
            if (mSW.IsRunning)
            {
                mSW.Stop();
                long ts = mSW.ElapsedMilliseconds;
                mPkg.Message2Debuggee(ts + "\t\tac end:" + mMsg);
            }
        }
        ~AutomaticTimeCounter()
        {
            Stop();
        }

    }
}
