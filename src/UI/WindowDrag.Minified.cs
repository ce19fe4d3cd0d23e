/*
 * Lets a UI window be dragged by a grip area and keeps its position in two float config entries.
 * Restore applies the saved position, and Update moves the window while the left button stays
 * held. When the window is dropped, Update writes the result back through Save.
 */
using UnityEngine;using UnityEngine.UI;using BepInEx.Configuration;
namespace Grimoire.UI;internal static class WindowDrag{internal static void Restore(GameObject window,ConfigEntry<float> x,ConfigEntry<float> y)=>window.GetComponent<RectTransform>().anchoredPosition=new Vector2(x.Value,y.Value);internal static void Update(GameObject window,GameObject grip,ref bool dragging,ref Vector2 lastPointer,ConfigEntry<float> x,ConfigEntry<float> y){if(window==null||grip==null||!window.activeInHierarchy){if(dragging&&window!=null)Save(window,x,y);dragging=false;return;}bool mouseDown=Input.GetMouseButton(0);Vector2 pointer=Input.mousePosition;if(!dragging&&Input.GetMouseButtonDown(0)&&RectTransformUtility.RectangleContainsScreenPoint(grip.GetComponent<RectTransform>(),pointer,null)){dragging=true;lastPointer=pointer;}if(dragging&&mouseDown){var rect=window.GetComponent<RectTransform>();var canvas=window.GetComponentInParent<Canvas>();float scale=Mathf.Max(.01f,canvas==null?1:canvas.scaleFactor);var target=Clamp(rect,rect.anchoredPosition+(pointer-lastPointer)/scale,scale);if(target!=rect.anchoredPosition)rect.anchoredPosition=target;lastPointer=pointer;}if(dragging&&!mouseDown){Save(window,x,y);dragging=false;}}
/// <summary>
/// Writes only the coordinates that changed, so an unmoved drop leaves the config entries
/// untouched.
/// </summary>
static void Save(GameObject window,ConfigEntry<float> x,ConfigEntry<float> y){var p=window.GetComponent<RectTransform>().anchoredPosition;if(x.Value!=p.x)x.Value=p.x;if(y.Value!=p.y)y.Value=p.y;}
/// <summary>
/// Bounds each axis to half the spare canvas space, or to 0 when the window is larger than the
/// screen.
/// </summary>
static Vector2 Clamp(RectTransform rect,Vector2 position,float scale){float maxX=Mathf.Max(0,(Screen.width/scale-rect.rect.width)*.5f),maxY=Mathf.Max(0,(Screen.height/scale-rect.rect.height)*.5f);return new(Mathf.Clamp(position.x,-maxX,maxX),Mathf.Clamp(position.y,-maxY,maxY));}}
