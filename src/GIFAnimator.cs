/*
 * Cycles an Image through a sprite array on a timer. When the component is enabled, a looping
 * coroutine shows one frame, advances the index with wraparound and waits frameRate seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class GIFAnimator : MonoBehaviour
{
    public Sprite[] frames; // Assign frames in Inspector
    public float frameRate = 0.1f;
    public Image image;

    private int currentFrame;

    void OnEnable()
    {
        if (image == null) image = GetComponent<Image>();
        StartCoroutine(PlayAnimation());
    }

    IEnumerator PlayAnimation()
    {
        while (true)
        {
            image.sprite = frames[currentFrame];
            // Modulo wraps the index, so with 4 frames it runs 0, 1, 2, 3, 0.
            currentFrame = (currentFrame + 1) % frames.Length;
            yield return new WaitForSeconds(frameRate);
        }
    }
}
