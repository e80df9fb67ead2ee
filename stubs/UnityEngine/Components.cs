// Stand-in for the Unity engine, which is not rebuilt here: the camera and particle system
// components that the game's scripts call. Nothing is rendered.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5;

        /// <summary>
        /// Screen pixels to world units for an orthographic camera looking along z.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float unitsPerPixel = orthographicSize * 2 / Screen.height;
            var center = transform.position;
            return new Vector3(center.x + (position.x - Screen.width / 2f) * unitsPerPixel, center.y + (position.y - Screen.height / 2f) * unitsPerPixel, position.z);
        }
    }

    public class ParticleSystem : Component
    {
        float _rateOverTime;

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public float rateOverTime
            {
                get { return _system._rateOverTime; }
                set { _system._rateOverTime = value; }
            }
        }
    }
}
