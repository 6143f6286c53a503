// Stand-in for the Unity engine (UnityEngine.ParticleSystemJobs): the game only imports the namespace.
namespace UnityEngine.ParticleSystemJobs
{
    public struct ParticleSystemJobData
    {
        public int count { get; set; }
    }
}
