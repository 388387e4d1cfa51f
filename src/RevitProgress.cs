namespace NavisWorks23
{
    public delegate void SetValueDelegate(int val);

    public delegate void SetTextDelegate(string str);

    // What an export reports its steps to, and asks whether to go on
    public abstract class RevitProgress
    {
        public abstract void SetProgressLabel(string str);

        public abstract void SetKeepGoing(bool going);

        public abstract bool GetKeepGoing();

        public unsafe abstract void BeginSubOp(float percent, char* msg);

        public abstract void EndSubOp();

        public abstract void SetPercentDone(int percent);
    }
}
