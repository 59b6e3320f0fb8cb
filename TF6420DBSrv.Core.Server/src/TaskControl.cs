/*
 * Holds a server reference and a wrapping counter. Each AddTask call advances the key by one, and
 * after UInt32.MaxValue it returns to zero.
 */
namespace TF6420DBSrv.Core.Server
{
    public class TaskControl
    {
        private readonly TcDbServer _TcDbSrvServer;
        private uint _key=0;
        public TaskControl(TcDbServer srv) 
        {
            _TcDbSrvServer = srv;
        }
        public void AddTask(Task task)
        {

            if (_key < UInt32.MaxValue)
            {
                _key++;
            }
            else
            { 
                _key= 0;
            }
        }
        public int Count { get; set; }
    }
}
