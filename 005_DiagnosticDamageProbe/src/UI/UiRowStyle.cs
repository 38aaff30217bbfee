/*
 * Positions and styles uGUI Text and Image cells for table rows. Every placement goes through
 * Place, which anchors to the parent's top-left corner so that y grows downward. The other helpers
 * compute x offsets and widths, then set alignment, colours and fonts.
 */
using DiagnosticDamageProbe.Analytics;
using UnityEngine;
using UnityEngine.UI;
namespace DiagnosticDamageProbe.UI{internal static class UiRowStyle{internal static Color Shade(int index)=>new Color(1f,1f,1f,index%2==0?.025f:.065f);
/// <summary>
/// The y value is negated, so y = 40 puts the cell's top edge 40 units below the parent's top.
/// </summary>
internal static void Place(Component c,float x,float y,float width,float height){var r=(RectTransform)c.transform;Vector2 top=new Vector2(0,1);r.pivot=top;r.anchorMax=r.anchorMin=top;r.anchoredPosition=new Vector2(x,-y);r.sizeDelta=new Vector2(width,height);}
internal static void KeyValue(Text[] cells,Image background,float x,float y,float width,float height,int index,string label,string value,bool group=false){Place(background,x,y,width,height);background.color=Shade(index);background.raycastTarget=false;Pair(cells,x,y,width,height);cells[0].text=label;cells[1].text=value;cells[0].fontStyle=group?FontStyle.Bold:FontStyle.Normal;}
/// <summary>
/// Group rows act as headers: a clear background, a smaller label and a hidden value cell. Zero
/// values are dimmed to alpha .68.
/// </summary>
internal static void Metric(Text[] cells,Image background,float x,float y,float width,int index,DetailsMetricRow row){KeyValue(cells,background,x,y,width,DetailsMetricSections.Height(row),index,row.Label,row.Value,row.Group);background.color=row.Group?Color.clear:Shade(index);Color color=row.Group?new Color(.78f,.78f,.75f,1):new Color(.92f,.92f,.88f,row.IsZero?.68f:1);cells[0].color=cells[1].color=color;cells[0].fontSize=row.Group?20:22;cells[1].fontSize=23;cells[1].gameObject.SetActive(!row.Group);}
/// <summary>
/// The value cell takes a quarter of the width. For width 400, the label spans x+12 to x+288 and
/// the value spans x+288 to x+388.
/// </summary>
internal static void Pair(Text[] cells,float x,float y,float width,float height){float valueWidth=width*.25f;Place(cells[0],x+12,y,width-valueWidth-24,height);Place(cells[1],x+width-valueWidth-12,y,valueWidth,height);cells[0].alignment=TextAnchor.MiddleLeft;cells[1].alignment=TextAnchor.MiddleRight;}
internal static void Score(Text cell,float left,float y,float width,float height,int column)=>Column(cell,left,y,width,height,column,false);
/// <summary>
/// The first column is left-aligned and all other columns are right-aligned.
/// </summary>
internal static void Column(Text cell,float left,float y,float width,float height,int column,bool history){Place(cell,left+UiColumnLayout.CellStart(width,column,history),y,UiColumnLayout.CellWidth(width,column,history),height);cell.alignment=column==0?TextAnchor.MiddleLeft:TextAnchor.MiddleRight;}
internal static void InsetLabel(Text text,float left,float y,float width,float height){Place(text,left+12,y,width-24,height);text.alignment=TextAnchor.MiddleLeft;}}}
