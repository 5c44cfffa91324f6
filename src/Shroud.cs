/*
 * At start, registers this component as the DailyGate singleton's shroud.
 */
using UnityEngine;

public class Shroud : MonoBehaviour
{
   void Start()
   {
      DailyGate.Instance.shroud = this; // publish instance
   }
}
