/* Stand-in for Windows' device stack: the setupapi.dll, cfgmgr32.dll and newdev.dll calls of Native, built as
   libsetupapi.so with libcfgmgr32.so and libnewdev.so linked to it. The device tree is the text file named by
   DEVICES, read afresh on each call: one node a line, its node number its line number, tab-separated: parent
   (0 for the root), device ID, class GUID, friendly name, description, class, service, driver key, status
   flags, problem code. Strings are UTF-16 toward the caller. */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;
typedef struct{uint32_t size;uint8_t cls[16];uint32_t node;void*reserved;}Info;
enum{PARENT,ID,GUID,NAME,DESC,CLASS,SERVICE,DRIVER,FLAGS,PROBLEM,COLS};
static char text[1<<16],*col[512][COLS];static int rows;

static int load(void){
 char*path=getenv("DEVICES");FILE*f=path?fopen(path,"r"):0;rows=0;if(!f)return 0;
 size_t n=fread(text,1,sizeof text-1,f);fclose(f);text[n]=0;
 for(char*line=text,*next;*line && rows<512;line=next,rows++){
  next=line+strcspn(line,"\n");if(*next)*next++=0;
  for(int c=0;c<COLS;c++){col[rows][c]=line;line+=strcspn(line,"\t");if(*line)*line++=0;}}
 return rows;}
static int save(void){
 FILE*f=fopen(getenv("DEVICES"),"w");if(!f)return 0;
 for(int r=0;r<rows;r++)for(int c=0;c<COLS;c++)fprintf(f,"%s%c",col[r][c],c<COLS-1?'\t':'\n');
 return fclose(f)==0;}
static char**at(uint32_t node){return node>=1 && node<=(uint32_t)rows?col[node-1]:0;}
static char**row(uint32_t node){load();return at(node);}
/* UTF-8 to UTF-16 (the basic plane), NUL included; gives the length it needs, writing at most cap. */
static size_t wide(const char*s,wchar*w,size_t cap){
 for(size_t n=0;;){unsigned c=(uint8_t)*s++;
  if(c>=0xE0){c=(c&15)<<12|(s[0]&63)<<6|(s[1]&63);s+=2;}else if(c>=0xC0)c=(c&31)<<6|(*s++&63);
  if(n<cap)w[n]=c;n++;if(!c)return n;}}
static int same(const wchar*a,const char*b){
 wchar w[512];wide(b,w,511);w[511]=0;
 for(int i=0;;i++){wchar x=a[i]<128?tolower(a[i]):a[i],y=w[i]<128?tolower(w[i]):w[i];if(x!=y)return 0;if(!x)return 1;}}
/* A null ID finds the root. */
static uint32_t find(const wchar*id){int n=load();for(int r=0;r<n;r++)if(id?same(id,col[r][ID]):!atoi(col[r][PARENT]))return r+1;return 0;}
/* Fills Info from the tree its caller has just loaded. */
static int fill(Info*d,uint32_t node){
 unsigned a,b,c,e[8];char**v=at(node);if(!v){errno=(int)0xE000020B;return 0;}memset(d->cls,0,16);d->node=node;
 if(sscanf(v[GUID],"%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x",&a,&b,&c,e,e+1,e+2,e+3,e+4,e+5,e+6,e+7)==11){
  for(int i=0;i<4;i++)d->cls[i]=a>>8*i;d->cls[4]=b;d->cls[5]=b>>8;d->cls[6]=c;d->cls[7]=c>>8;for(int i=0;i<8;i++)d->cls[8+i]=e[i];}
 return 1;}

void*SetupDiGetClassDevsW(void*cls,const wchar*enumerator,void*owner,uint32_t flags){return (void*)1;}
void*SetupDiCreateDeviceInfoList(void*cls,void*owner){return (void*)1;}
int SetupDiDestroyDeviceInfoList(void*set){return 1;}
int SetupDiEnumDeviceInfo(void*set,uint32_t index,Info*d){if(index>=(uint32_t)load()){errno=259;return 0;}return fill(d,index+1);}
int SetupDiOpenDeviceInfoW(void*set,const wchar*id,void*owner,uint32_t flags,Info*d){return fill(d,find(id));}
int SetupDiGetDeviceRegistryPropertyW(void*set,Info*d,uint32_t prop,uint32_t*type,uint8_t*data,uint32_t cap,uint32_t*required){
 static const int column[13]={[0]=DESC,[4]=SERVICE,[7]=CLASS,[9]=DRIVER,[12]=NAME};
 char**v=row(d->node);int k=prop<13?column[prop]:0;wchar w[4096];
 if(!v || !k || !*v[k]){errno=13;return 0;}
 *type=1;*required=2*wide(v[k],w,4096);if(*required>cap){errno=122;return 0;}memcpy(data,w,*required);return 1;}
uint32_t CM_Get_Device_IDW(uint32_t node,wchar*id,int len,uint32_t flags){char**v=row(node);return !v?13:wide(v[ID],id,len)>(size_t)len?0x1A:0;}
uint32_t CM_Get_DevNode_Status(uint32_t*flags,uint32_t*problem,uint32_t node,uint32_t reserved){
 char**v=row(node);if(!v)return 13;*flags=strtoul(v[FLAGS],0,10);*problem=strtoul(v[PROBLEM],0,10);return 0;}
uint32_t CM_Get_Parent(uint32_t*parent,uint32_t node,uint32_t reserved){char**v=row(node);return v && (*parent=atoi(v[PARENT]))?0:13;}
uint32_t CM_Get_Child(uint32_t*child,uint32_t node,uint32_t reserved){
 int n=load();for(int r=0;r<n;r++)if(node && atoi(col[r][PARENT])==(int)node){*child=r+1;return 0;}return 13;}
uint32_t CM_Locate_DevNodeW(uint32_t*node,const wchar*id,uint32_t flags){return (*node=find(id))?0:13;}
uint32_t CM_Reenumerate_DevNode(uint32_t node,uint32_t flags){return row(node)?0:13;}
/* Installs by writing the node back started, with no problem and a driver key. */
int DiInstallDevice(void*owner,void*set,Info*d,void*driver,uint32_t flags,int*reboot){
 static char key[64],status[24];char**v=row(d->node);if(!v){errno=(int)0xE000020B;return 0;}
 snprintf(key,sizeof key,"{%s}\\0000",v[GUID]);snprintf(status,sizeof status,"%lu",strtoul(v[FLAGS],0,10)|8);
 v[DRIVER]=key;v[FLAGS]=status;v[PROBLEM]="0";*reboot=0;return save();}
