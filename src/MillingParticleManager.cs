using UnityEngine;

public class MillingParticleManager : MonoBehaviour
{
    public Workpiece workpiece;

    private ParticleSystem millingParticles;

    private void Start() 
    {
        millingParticles = GetComponent<ParticleSystem>();
        if(millingParticles == null)
        {
            Debug.LogWarning(gameObject.name + " is missing a Particle System. Removing " + gameObject.name + "!");
            // Destroy takes effect at the end of the frame, so Update is stopped first; it would
            // still run once without a particle system.
            enabled = false;
            Destroy(gameObject);
        }
    }

    public void enableParticles()
    {
        millingParticles.Play();
    }
    public void disableParticles()
    {
        millingParticles.Stop();
    }


    /// <summary>
    /// Particles follow only whether any volume has been removed, checked every frame.
    /// </summary>
    private void Update()
    {
        if(workpiece.GetRemovedVolume().Item1 > 0) //if something has been milled away
        {
            enableParticles();
        }
        else
        {
            disableParticles();
        }
    }
}
