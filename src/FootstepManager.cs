/*
 * Plays a footstep sound at a gait-dependent rhythm while the PlayerController on the same object
 * reports grounded movement. Update checks the controller state and a time stamp, calls
 * PlayFootstep, then schedules the next step from the sprint, crouch or walk interval.
 * PlayFootstep raycasts down to read the tag of the collider underfoot, takes the matching
 * SurfaceAudioSet and plays one of its clips at a random pitch. Start must run first to cache the
 * controller and fill defaults for unset set values.
 */
using UnityEngine;

public class FootstepManager : MonoBehaviour
{
    [Header("Audio")]
    public AudioSource audioSource;
    public SurfaceAudioSet[] surfaceAudioSets;

    [Header("Step Intervals")]
    public float walkStepInterval = 0.45f;
    public float sprintStepInterval = 0.32f;
    public float crouchStepInterval = 0.6f;

    [Header("Audio Settings")]
    public float volumeScale = 0.7f;
    
    private PlayerController controller;
    private float nextStepTime;

    [System.Serializable]
    public class SurfaceAudioSet
    {
        public string surfaceTag;
        public AudioClip[] clips;
        public float volumeModifier;
        public float pitchVariation;
    }

    void Start()
    {
        controller = GetComponent<PlayerController>();

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        // sesekarakteristikleri için sýnýrlar
        if (surfaceAudioSets != null)
        {
            foreach (SurfaceAudioSet set in surfaceAudioSets)
            {
                if (set != null)
                {
                    // A set left at zero plays at full modifier (1) with a pitch spread of ±0.1.
                    if (set.volumeModifier <= 0f) set.volumeModifier = 1f;
                    if (set.pitchVariation <= 0f) set.pitchVariation = 0.1f;
                }
            }
        }
    }

    void Update()
    {
        if (audioSource == null || controller == null)
            return;

        if (!controller.IsGrounded)
            return;

        if (!controller.IsMoving())
        {
           
            // Pinning the time to now while standing still makes the first step after moving off
            // play at once rather than waiting out an old interval.
            nextStepTime = Time.time; 
            return;
        }

        if (Time.time < nextStepTime)
            return;

        PlayFootstep();

        
        // Sprint is tested before crouch, so if both report true the sprint interval is used.
        float nextInterval = controller.IsSprinting() ? sprintStepInterval :
            controller.IsCrouching() ? crouchStepInterval : walkStepInterval;
        nextStepTime = Time.time + nextInterval;
    }

    private void PlayFootstep()
    {
        RaycastHit hit;
        AudioClip[] clipsToPlay = null; 
        float volumeModifier = 1f;      
        float pitchVariation = 0f;      

        
        // The ray starts 0.5 above the pivot and reaches 2 units, so ground up to 1.5 below the
        // pivot counts; with no hit or no matching tag, clipsToPlay stays null and nothing plays.
        if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out hit, 2f))
        {
            string surfaceTag = hit.collider.tag; 

            
            foreach (SurfaceAudioSet audioSet in surfaceAudioSets)
            {
                // The first set with a matching tag wins; later sets with the same tag are never
                // used.
                if (audioSet.surfaceTag == surfaceTag)
                {
                    clipsToPlay = audioSet.clips;
                    volumeModifier = audioSet.volumeModifier;
                    pitchVariation = audioSet.pitchVariation;
                    break;
                }
            }
        }

        if (clipsToPlay == null || clipsToPlay.Length == 0)
            return;

        
        AudioClip clip = clipsToPlay[Random.Range(0, clipsToPlay.Length)];
        if (clip == null)
            return;

        
        // With pitchVariation 0.1 the pitch falls in 0.9 to 1.1; with volumeScale 0.7 and modifier
        // 1 the volume is 0.7.
        audioSource.pitch = Random.Range(1f - pitchVariation, 1f + pitchVariation);
        audioSource.volume = volumeScale * volumeModifier; 
        audioSource.PlayOneShot(clip);
    }

    public bool IsGrounded()
    {
        if (controller == null)
            return false;

        // This ray starts at the pivot itself, reaches 0.5 and tests every layer, separate from
        // the ray PlayFootstep uses; the controller serves only as a null check.
        return Physics.Raycast(transform.position, Vector3.down, 0.5f); 
    }
}
