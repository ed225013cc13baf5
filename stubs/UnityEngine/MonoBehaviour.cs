// Stand-in for the Unity engine: MonoBehaviour with coroutines and Invoke, and the yield instructions.
// EngineDriver resumes coroutines and runs invokes once a frame, as the engine does.
using System.Collections;
using System.Linq;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineDriver.StartCoroutine(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => EngineDriver.StopCoroutines(c => c == routine);

        public void Invoke(string methodName, float time) => EngineDriver.AddInvoke(this, methodName, time, -1f);

        public void CancelInvoke() => EngineDriver.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => EngineDriver.CancelInvokes(this, methodName);
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal readonly System.Collections.Generic.Stack<IEnumerator> Stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal object Waiting;
        internal float WaitUntilTime;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }
}
