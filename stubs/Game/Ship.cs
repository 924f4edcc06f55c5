// Stand-in for the game's ships: a deck that players stand on or steer from.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
