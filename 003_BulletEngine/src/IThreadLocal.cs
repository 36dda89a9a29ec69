using System.Threading;

namespace BulletEngine
{
    public interface IThreadLocal
    {
        void FreeData(Thread thread_id);
    }
}
