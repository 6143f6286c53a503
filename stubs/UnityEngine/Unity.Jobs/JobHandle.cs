// Stand-in for Unity's job system (Unity.Jobs): no jobs run in the background here, so a handle is always complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }
    }
}
