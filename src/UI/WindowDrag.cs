/*
 * Handles window dragging and keeps the position in config entries; the caller holds the dragging
 * flag and the last pointer between Update calls.
 */
using UnityEngine;
using BepInEx.Configuration;
namespace Grimoire.UI
{
internal static class WindowDrag
{
    internal static void Restore(GameObject window,ConfigEntry<float> x,ConfigEntry<float> y){window.GetComponent<RectTransform>().anchoredPosition=new Vector2(x.Value,y.Value);}

    internal static void Update(GameObject window,GameObject grip,ref bool dragging,ref Vector2 lastPointer,ConfigEntry<float> x,ConfigEntry<float> y)
    {
        if(window==null||grip==null||!window.activeInHierarchy)
        {
            // A window hidden or destroyed mid-drag still saves its last position if the object
            // exists, and the drag ends in every case.
            if(dragging&&window!=null)Save(window,x,y);dragging=false;return;
        }

        bool down=Input.GetMouseButton(0);
        Vector2 pointer=Input.mousePosition;
        // A drag starts only on the frame the button goes down inside the grip; the null camera
        // suits a screen-space overlay canvas.
        if(!dragging&&Input.GetMouseButtonDown(0)&&RectTransformUtility.RectangleContainsScreenPoint(grip.GetComponent<RectTransform>(),pointer,null))
        {dragging=true;lastPointer=pointer;}

        if(dragging&&down)
        {
            RectTransform rect=window.GetComponent<RectTransform>();
            Canvas canvas=window.GetComponentInParent<Canvas>();
            float scale=Mathf.Max(.01f,canvas==null?1:canvas.scaleFactor);
            // Pointer movement is divided by the canvas scale so the window tracks the cursor: at
            // scale 2, a 100-pixel move shifts it 50 units. The .01 floor on the scale avoids
            // dividing by zero.
            Vector2 next=Clamp(rect,rect.anchoredPosition+(pointer-lastPointer)/scale,scale);
            if(next!=rect.anchoredPosition)rect.anchoredPosition=next;
            lastPointer=pointer;
        }
        if(dragging&&!down){Save(window,x,y);dragging=false;}
    }

    static void Save(GameObject window,ConfigEntry<float> x,ConfigEntry<float> y)
    {
        Vector2 p=window.GetComponent<RectTransform>().anchoredPosition;
        if(x.Value!=p.x)x.Value=p.x;
        if(y.Value!=p.y)y.Value=p.y;
    }

    static Vector2 Clamp(RectTransform rect,Vector2 position,float scale)
    {
        // With a 1920-pixel screen, scale 1 and a 400-wide window, x may range from -760 to 760;
        // this symmetric range keeps the window on screen when its anchor and pivot are centered.
        float halfWidth=Mathf.Max(0,(Screen.width/scale-rect.rect.width)*.5f);
        float halfHeight=Mathf.Max(0,(Screen.height/scale-rect.rect.height)*.5f);
        return new(Mathf.Clamp(position.x,-halfWidth,halfWidth),Mathf.Clamp(position.y,-halfHeight,halfHeight));
    }
}
}
