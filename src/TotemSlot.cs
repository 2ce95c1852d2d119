/*
 * Totem slot keeps the base rule: it is free when no occupant stands in it.
 */
using UnityEngine;

public class TotemSlot : GenericSlot {



}
