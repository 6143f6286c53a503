// Stand-in for the Unity engine (UnityEngine.CoreModule): the engine's exceptions, and Gizmos (editor drawing: nothing is drawn).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Exceptions for engine errors, and Gizmos, whose DrawWireSphere draws nothing here, unlike
    /// Unity's Scene view.
    /// </summary>
    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message) : base(message)
        {
        }

        public UnityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException()
        {
        }

        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
