/*
 * Plays an index-chosen clip from the assigned array through this object's required AudioSource.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class sound : MonoBehaviour
{
    public AudioClip[] impact;
    AudioSource audio;

    void Start()
    {
        // Set in Start, so PlaySound called before Start finds no AudioSource.
        audio = GetComponent<AudioSource>();
    }

    public void PlaySound(int iIndex)
    {
        // An index outside the impact array throws; volume scale 1 is full volume.
        audio.PlayOneShot(impact[iIndex], 1);
    }

}
