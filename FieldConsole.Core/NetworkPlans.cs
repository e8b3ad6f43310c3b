/*
 * Turns form input into validated CLI change plans for a router configuration that has already
 * been read. Each public plan method passes a lambda to Make, which fills a Draft with command
 * lines, readable change notes and ConfigAssertion checks. Validators reject bad input by throwing
 * ArgumentException through Require, and Make turns that into a plan carrying only the message.
 * Before adding a command, most steps compare the request with the current config, so unchanged
 * settings add nothing. The assertions can later be evaluated by Verify against a RouterConfig.
 */
using System.Text.RegularExpressions;

namespace FieldConsole.Core;

public static class NetworkPlans
{
    /// <summary>
    /// Needs the full type name, one space and two or three slash-separated numbers, such as
    /// "GigabitEthernet 0/1" or "FastEthernet 0/0/1". Short forms like "Gi0/1" do not match.
    /// </summary>
    static readonly Regex Physical = new(@"^(?:FastEthernet|GigabitEthernet) \d+(?:/\d+){1,2}$", RegexOptions.IgnoreCase);
    /// <summary>
    /// These are the only interface lines the address and port-mode forms will coexist with. Any
    /// other line blocks those edits.
    /// </summary>
    static readonly Regex SimpleIpLine = new(@"^(?:ip address [\d.]+ [\d.]+|description .+|(?:no )?shutdown|duplex (?:auto|full|half)|speed (?:auto|10|100|1000)|no switchport|no ip proxy-arp)$", RegexOptions.IgnoreCase);
    public static string Clean(string value) => Regex.Replace(value.Trim(), @"\s+", " ");
    static bool Equal(string a, string b) => Clean(a).Equals(Clean(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A missing block yields an empty array, so callers treat an absent interface like one with no
    /// lines.
    /// </summary>
    static string[] Lines(ConfigBlock? block) => block?.Lines.Select(Clean).ToArray() ?? [];
    static ConfigBlock? Block(RouterConfig config, string header) => config.Blocks.FirstOrDefault(b => Equal(b.Header, header));
    /// <summary>
    /// Every validation failure is an ArgumentException. Inside Make it becomes the plan's error;
    /// public helpers called directly (Ipv4, Mask, VlanList) pass it on to their caller.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new ArgumentException(message); }

    static string Token(string value, string label, int max = 32)
    {
        // The \z anchor rejects a trailing newline. The first character must be a letter or digit,
        // so "-x" or ".x" fails.
        Require(value.Length > 0 && value.Length <= max && Regex.IsMatch(value, @"^[A-Za-z0-9][A-Za-z0-9_.-]*\z"), $"{label}须为 1-{max} 位字母、数字、点、下划线或短横线。");
        return value;
    }
    static string Description(string value)
    {
        // An empty description passes. The length is checked before trimming.
        Require(value.Length <= 80 && Regex.IsMatch(value, @"^[A-Za-z0-9 _.,:/()\-]*\z"), "端口描述限 80 位英文、数字、空格及 _ . , : / ( ) -。");
        return value.Trim();
    }
    public static uint Ipv4(string text)
    {
        // The pattern rejects leading zeros such as "01" and parts of four or more digits. A
        // three-digit part over 255, such as "256", passes here and is caught by byte.TryParse
        // below.
        Require(Regex.IsMatch(text, @"^(?:0|[1-9]\d{0,2})(?:\.(?:0|[1-9]\d{0,2})){3}\z"), "IPv4 地址须使用完整的点分十进制格式。");
        uint value = 0;
        foreach (var part in text.Split('.'))
        {
            Require(byte.TryParse(part, out var b), "IPv4 地址各段须为 0-255。");
            value = (value << 8) | b;
        }
        return value;
    }
    public static uint Mask(string text)
    {
        var value=Ipv4(text);
        var wildcard=~value;
        Require((wildcard&(wildcard+1))==0,"子网掩码必须连续。");
        return value;
    }
    static uint Host(string text)
    {
        var value=Ipv4(text);
        var first=value>>24;
        Require(first>0 && first<224 && first!=127 && (value&0xFFFF0000)!=0xA9FE0000,"请输入可路由的单播 IPv4 地址。");
        return value;
    }
    static int Vlan(string text)
    {
        // The round-trip comparison rejects "05", "+5" and " 5", which int.TryParse alone would
        // accept.
        Require(int.TryParse(text,out var id) && id is >=1 and <=4094 && text==id.ToString(), "VLAN ID 须为 1-4094。");
        return id;
    }

    public static SortedSet<int> VlanList(string text)
    {
        // Each comma item is a single ID or an inclusive range, expanded into the set.
        // "102,103,105-106" gives {102,103,105,106}. An empty item such as "1,,2" fails in Vlan,
        // and "1-2-3" fails as a bad range.
        Require(text.Length>0 && text.Length<=256,"请填写 VLAN 列表，例如 102,103,105-106。");
        var result=new SortedSet<int>();
        foreach(var raw in text.Split(','))
        {
            var parts=raw.Trim().Split('-');
            if(parts.Length<1||parts.Length>2) Require(false,"VLAN 范围格式不正确。");
            var first=Vlan(parts[0].Trim()); var last=parts.Length==2?Vlan(parts[1].Trim()):first;
            Require(first<=last,"VLAN 范围的起始值不能大于结束值。");
            for(var id=first;id<=last;id++) result.Add(id);
        }
        return result;
    }

    public static string CompactVlans(IEnumerable<int> source)
    {
        // This is the inverse of VlanList after sorting and removing duplicates: {1,2,3,5,7,8}
        // gives "1-3,5,7-8", and an empty source gives "".
        var ids=source.Distinct().Order().ToArray(); var ranges=new List<string>();
        for(var i=0;i<ids.Length;i++)
        {
            // The inner loop moves i forward over every consecutive ID, so the outer loop resumes
            // after the run.
            var first=ids[i]; var last=first; while(i+1<ids.Length && ids[i+1]==last+1) last=ids[++i];
            ranges.Add(first==last?first.ToString():$"{first}-{last}");
        }
        return string.Join(",",ranges);
    }

    static void VlanExists(RouterConfig c,int id)
    {
        Require(DeclaredVlans(c).Contains(id),$"VLAN {id} 尚未创建，请先在 VLAN 页面创建。");
    }

    public static SortedSet<int> DeclaredVlans(RouterConfig config)
    {
        // VLAN 1 always counts as declared. Each "vlan ..." header is parsed as a list, so "vlan
        // 10,20-21" adds three IDs. A header that is not a valid list throws and fails the plan.
        var result=new SortedSet<int>{1};
        foreach(var block in config.Blocks.Where(b=>b.Header.StartsWith("vlan ",StringComparison.OrdinalIgnoreCase)))
            result.UnionWith(VlanList(block.Header[5..]));
        return result;
    }

    static ConfigBlock Port(RouterConfig c,string name,bool physical=true)
    {
        // PortSettings passes physical=false so VLAN interfaces can be looked up.
        Require(!physical || Physical.IsMatch(name),"请选择已读取的物理以太网接口。");
        var p=c.Interfaces.FirstOrDefault(b=>Equal(b.Name,name));
        Require(p is not null,"接口不存在，请先读取设备配置。");
        return p!;
    }
    internal static void NoReferences(RouterConfig c,ConfigBlock port)
    {
        var parts=port.Name.Split(' ');
        // The interface name is split on its space; physical names are guaranteed one by the
        // Physical pattern. Full and abbreviated type names are both matched.
        var prefix=parts[0].Equals("GigabitEthernet",StringComparison.OrdinalIgnoreCase)?@"(?:GigabitEthernet|Gi|G)":@"(?:FastEthernet|Fa|F)";
        // For "GigabitEthernet 0/1" this matches "Gi0/1", "G 0/1" and "Gi0/1.100", but not
        // "Gi0/10" or "Gi0/1/2", because a digit or slash may not follow.
        var pattern=@"\b"+prefix+@"\s*"+Regex.Escape(parts[1])+@"(?![\d/])";
        // The port's own block is skipped. Any other block mentioning the port aborts, naming that
        // block's redacted header.
        foreach(var block in c.Blocks.Where(b=>b!=port))
            Require(!Regex.IsMatch(block.Header+"\n"+string.Join("\n",block.Lines),pattern,RegexOptions.IgnoreCase),("其他配置或子接口引用该端口："+RouterConfig.Redact(block.Header)));
    }
    static void L2(RouterConfig c,ConfigBlock b,bool confirmed)
    {
        var l=Lines(b);
        // Without the user's confirmation, the port must already show a switchport line to count
        // as layer 2. Every line must then fit the layer-2 whitelist before the reference scan
        // runs.
        Require(confirmed||l.Any(x=>x.StartsWith("switchport",StringComparison.OrdinalIgnoreCase)),"尚未确认该接口为二层交换口，请核对接口类型后勾选确认。");
        foreach(var x in l)Require(Regex.IsMatch(x,@"^(?:(?:no )?switchport(?: mode (?:access|trunk)| access vlan \d+| trunk (?:native|pvid) vlan \d+| trunk allowed vlan [\d,\-a-z ]+)|switchport|description .+|(?:no )?shutdown|speed (?:auto|10|100|1000)|duplex (?:auto|full|half))$",RegexOptions.IgnoreCase),"端口含未适配的配置："+RouterConfig.Redact(x));
        NoReferences(c,b);
    }
    static void Address(RouterConfig c,string header,string address,string maskText)
    {
        // /0 and /32 are rejected here even though Mask accepts them.
        var ip=Host(address);var mask=Mask(maskText);Require(mask!=0&&mask!=uint.MaxValue,"接口地址支持 /1-/31；不支持 /0 或 /32。");
        Require(mask==0xFFFFFFFE || ((ip&~mask)!=0&&(ip&~mask)!=~mask),"接口地址不能是网络地址或广播地址。");
        // The interface being edited may hold only whitelisted lines and at most one address.
        var self=Block(c,header);foreach(var l in Lines(self))Require(SimpleIpLine.IsMatch(l),"接口包含路由协议、备份或其他配置，不能由基础地址表单修改："+RouterConfig.Redact(l));
        Require(Lines(self).Count(l=>l.StartsWith("ip address ",StringComparison.OrdinalIgnoreCase))<=1,"不支持多地址接口。");
        // Every other interface's addresses are checked, secondary ones included.
        foreach(var other in c.Interfaces.Where(b=>!Equal(b.Header,header)))foreach(var line in Lines(other).Where(l=>l.StartsWith("ip address ",StringComparison.OrdinalIgnoreCase)))
        {
            var m=Regex.Match(line,@"^ip address ([\d.]+) ([\d.]+)(?: secondary)?$",RegexOptions.IgnoreCase);Require(m.Success,"其他接口存在无法解析的地址，请先核对："+other.Name);
            var otherIp=Ipv4(m.Groups[1].Value);var otherMask=Mask(m.Groups[2].Value);var commonMask=mask&otherMask;
            Require((ip&commonMask)!=(otherIp&commonMask),"地址与其他接口网段重叠："+other.Name);
        }
    }
    static ChangePlan Make(RouterConfig c,string title,Action<Draft> build)
    {
        var draft=new Draft(c);
        try
        {
            build(draft);
            // Because each builder skips settings that already match, an empty list means there is
            // nothing to apply.
            Require(draft.Commands.Count>0,"当前配置已经一致，或未选择任何变更。");
            Require(draft.Commands.All(command=>!command.Any(char.IsControl)&&!command.Contains(';')),"配置参数不能包含控制字符或分号。");
            // The profile check runs after build, so input errors are reported before an
            // unsupported command set.
            Require(c.Profile.Supported,"尚未识别设备命令系统。");
            // Each command passes through the profile's Command mapping, and the sequence is
            // framed as end, configure terminal, commands, end. The plan carries the config's Hash
            // along with the assertions and dialect.
            return new(title,c.Hash,[.. new[]{"end","configure terminal"}.Concat(draft.Commands.Select(c.Profile.Command)).Append("end")],draft.Changes,[])
                {Assertions=[.. draft.Checks],Dialect=c.Profile.Dialect};
        }
        catch(ArgumentException ex){return new(title,c.Hash,[],[],[ex.Message]);}
    }
    public static ChangePlan VlanConfig(RouterConfig c,string idText,string name,string address,string mask,AdminState state)=>Make(c,"VLAN 与网关",d=>
    {
        var id=Vlan(idText);var header="vlan "+id;var vlanCommands=new List<string>();
        // Text adds "name X" only when that exact line is absent.
        if(name.Length>0)d.Text(header,"name ",Token(name,"VLAN 名称"),vlanCommands);
        // An undeclared VLAN with no name gets a bare header/exit pair. Otherwise Interface writes
        // the header only if a name line is pending.
        if(!DeclaredVlans(c).Contains(id)&&vlanCommands.Count==0){d.Commands.Add(header);d.Commands.Add("exit");d.Checks.Add(new(header,"","vlan"));d.Changes.Add("创建 VLAN "+id);}else d.Interface(header,vlanCommands);
        // Equality binds left to right, so this reads (address empty) == (mask empty): both fields
        // or neither.
        Require(address.Length==0==(mask.Length==0),"网关 IP 和掩码需要一起填写。");
        // With no gateway and Keep state, only the VLAN part of the plan is produced.
        if(address.Length==0&&state==AdminState.Keep)return;
        var svi="interface VLAN "+id;var commands=new List<string>();
        // An identical address line adds no command. With no address, the SVI must already exist
        // for a state change to apply.
        if(address.Length>0){Address(c,svi,address,mask);var text="ip address "+address+" "+mask;if(!Lines(Block(c,svi)).Contains(text)){commands.Add(text);d.Checks.Add(new(svi,text,"ip"));d.Changes.Add(svi+" 地址改为 "+address+" / "+mask);}}
        else Require(Block(c,svi)!=null,"该 VLAN 尚无三层接口，请填写网关 IP 和掩码。");
        d.Admin(svi,state,commands);d.Interface(svi,commands);
    });
    public static ChangePlan Access(RouterConfig c,string port,string vlan,bool confirmedL2)=>Make(c,"LAN 端口 VLAN 分配",d=>
    {
        var p=Port(c,port);L2(c,p,confirmedL2);var id=Vlan(vlan);VlanExists(c,id);var l=Lines(p);
        // The defaults match those in Verify's "access" case, so a port with no switchport lines
        // counts as access in VLAN 1.
        var mode=l.FirstOrDefault(x=>x.StartsWith("switchport mode "))??"switchport mode access";
        var current=l.FirstOrDefault(x=>x.StartsWith("switchport access vlan "))??"switchport access vlan 1";
        Require(!(mode=="switchport mode access" && current=="switchport access vlan "+id),"该端口已属于目标 Access VLAN。");
        d.Interface(p.Header,["switchport mode access","switchport access vlan "+id]);d.Checks.Add(new(p.Header,id.ToString(),"access"));
        d.Changes.Add(port+"："+mode+" / "+current+" -> Access VLAN "+id);
    });
    public static ChangePlan Trunk(RouterConfig c,string port,string vlans,string native,bool confirmedL2)=>Make(c,"Trunk 上联",d=>
    {
        var p=Port(c,port);L2(c,p,confirmedL2);var ids=VlanList(vlans);var nativeId=Vlan(native);
        // The native VLAN must be one of the allowed VLANs, and every allowed VLAN must already be
        // declared.
        foreach(var id in ids)VlanExists(c,id);Require(ids.Contains(nativeId),"Native VLAN 必须包含在本次允许列表中。");
        var value=CompactVlans(ids);var allowed=new ConfigAssertion(p.Header,value,"trunk");var nativeCheck=new ConfigAssertion(p.Header,nativeId.ToString(),"native");
        // Rejected only when both the effective allowed set and the native VLAN already match.
        Require(!Verify(c,allowed)||!Verify(c,nativeCheck),"Trunk 配置已经一致。");
        // The profile's clear command empties the allowed list, and the "add" then rebuilds it.
        // That order gives replace semantics, which is why the change note warns of a brief
        // outage.
        d.Interface(p.Header,["switchport mode trunk",c.Profile.NativePrefix+nativeId,c.Profile.ClearTrunk,"switchport trunk allowed vlan add "+value]);
        d.Checks.Add(allowed);d.Checks.Add(nativeCheck);
        d.Changes.Add(port+" 改为 Trunk；允许列表替换为 "+value+"；Native VLAN "+nativeId+"。列表重建期间流量会短暂中断。");
    });
    public static ChangePlan Uplink(RouterConfig c,string port,string address,string mask,string description,AdminState state,bool confirmedRouted)=>Make(c,"静态 IPv4 上联",d=>
    {
        var p=Port(c,port);NoReferences(c,p);
        // On IsMaipu profiles the port must already show layer-3 config, meaning PortMode has run.
        // On other profiles the confirmation flag can stand in for that evidence.
        Require(!c.Profile.IsMaipu||Lines(p).Any(l=>l.StartsWith("ip address ")||l=="no switchport"),"该接口尚未读取到三层配置，请先在端口模式页面切换为三层。");
        Require(confirmedRouted||Lines(p).Any(l=>l.StartsWith("ip address ")||l=="no switchport"),"请核对设备端口类型，并确认该接口为三层路由口。");
        Address(c,p.Header,address,mask);var commands=new List<string>();var text="ip address "+address+" "+mask;
        if(!Lines(p).Contains(text)){commands.Add(text);d.Checks.Add(new(p.Header,text,"ip"));d.Changes.Add(port+" 地址改为 "+address+" / "+mask);}
        // Command order is address, then description, then admin state, and Interface emits them
        // only if any were added.
        d.Text(p.Header,"description ",Description(description),commands);d.Admin(p.Header,state,commands);d.Interface(p.Header,commands);
    });
    public static ChangePlan PortSettings(RouterConfig c,string port,string description,AdminState state)=>Make(c,"端口基础设置",d=>
    {var p=Port(c,port,false);var commands=new List<string>();Require(Regex.IsMatch(p.Name,@"^(?:(?:FastEthernet|GigabitEthernet) \d+(?:/\d+){1,2}|VLAN \d+)$",RegexOptions.IgnoreCase),"此表单仅支持物理以太网接口与 VLAN 接口。");d.Text(p.Header,"description ",Description(description),commands);d.Admin(p.Header,state,commands);d.Interface(p.Header,commands);});
    public static ChangePlan Basic(RouterConfig c,string hostname,string dns,string ntp)=>Make(c,"设备基础配置",d=>
    {
        // Setting the current hostname again adds nothing.
        if(hostname.Length>0 && hostname!=c.Hostname)d.Global("hostname "+Token(hostname,"设备名称",63));
        if(dns.Length>0)
        {
            var values=dns.Split(',',StringSplitOptions.TrimEntries);Require(values.Length<=3,"每次最多添加 3 个 DNS 地址。");
            // Index 15 skips "ip name-server ", and a header may list several servers separated by
            // spaces. On IsMaipu profiles, existing and requested servers together may not exceed
            // three.
            var existing=c.Blocks.Where(b=>b.Header.StartsWith("ip name-server ")).SelectMany(b=>b.Header[15..].Split(' ')).ToArray();Require(!c.Profile.IsMaipu||existing.Concat(values).Distinct().Count()<=3,"设备最多配置 3 个 DNS 地址，请先核对现有 DNS。");
            foreach(var server in values.Distinct())
            {
                // Each server must be a routable unicast address, and only servers not already
                // present are added.
                Host(server);if(!c.Blocks.Where(b=>b.Header.StartsWith("ip name-server ")).SelectMany(b=>b.Header[15..].Split(' ')).Contains(server)){d.Commands.Add("ip name-server "+server);d.Checks.Add(new("",server,"dns"));d.Changes.Add("添加 DNS："+server);}
            }
        }
        // An existing "ntp server X ..." with extra parameters blocks the request. An exact
        // existing line makes Global skip it.
        if(ntp.Length>0){Host(ntp);Require(!c.Blocks.Any(b=>b.Header.StartsWith("ntp server "+ntp+" ")),"该 NTP 已有附加参数，请保留并单独核对。");d.Global("ntp server "+ntp);}
    });
    public static ChangePlan Route(RouterConfig c,string network,string maskText,string gateway,bool remove)=>Make(c,remove?"删除静态路由":"添加静态路由",d=>
    {var net=Ipv4(network);var mask=Mask(maskText);var g=Host(gateway);Require((net&mask)==net,"目的网段必须填写网络地址，不是网段内的主机地址。");Require(net==0||((net>>24)>0&&(net>>24)<224&&net>>24!=127),"目的网段不是有效单播网络。");var prefix=$"ip route {network} {maskText} ";var header=prefix+gateway;if(remove)Require(Block(c,header)!=null,"未找到完全匹配的简单静态路由；附带距离、接口、VRF 等参数的路由请单独处理。");else
{
    // Any existing route for the same network and mask blocks an add, whatever its next hop.
    Require(!c.Blocks.Any(b=>b.Header.StartsWith(prefix)),"该网段已有静态路由，请先核对现有路由，不自动覆盖或创建等价路由。");var connected=false;
    // Only plain "ip address A M" lines count, and the next hop may not equal any of them. A
    // connected subnet must be on an interface with no shutdown or vrf line, and the next hop may
    // not be that subnet's network or broadcast address (except /31).
    foreach(var iface in c.Interfaces){var interfaceLines=Lines(iface);foreach(var line in interfaceLines){var m=Regex.Match(line,@"^ip address ([\d.]+) ([\d.]+)$");if(!m.Success)continue;var ip=Ipv4(m.Groups[1].Value);var imask=Mask(m.Groups[2].Value);Require(g!=ip,"下一跳不能是本机接口地址。");if(!interfaceLines.Contains("shutdown")&&!interfaceLines.Any(l=>l.Contains("vrf",StringComparison.OrdinalIgnoreCase))&&(g&imask)==(ip&imask)&&(imask==0xFFFFFFFE||((g&~imask)!=0&&(g&~imask)!=~imask)))connected=true;}}
    Require(connected,"下一跳不在已启用接口的直连网段内；暂不支持递归或 VRF 静态路由。");
}d.Global(header,remove);});
    /// <summary>
    /// The Kind string selects the test, and unknown kinds give false. "ip" requires exactly one
    /// address line. "line-absent" still needs the block to exist. "access" and "native" use the
    /// same defaults as the plan builders.
    /// </summary>
    public static bool Verify(RouterConfig config,ConfigAssertion check)
    {
        var block=Block(config,check.Header);var l=Lines(block);
        return check.Kind switch
        {
            "header"=>block!=null,"header-absent"=>block==null,"vlan"=>DeclaredVlans(config).Contains(Vlan(check.Header[5..])),
            "line"=>block!=null&&l.Any(x=>Equal(x,check.Value)),"ip"=>block!=null&&l.Count(x=>x.StartsWith("ip address ",StringComparison.OrdinalIgnoreCase))==1
                &&l.Any(x=>Equal(x,check.Value)),
            "line-absent"=>block!=null&&!l.Any(x=>Equal(x,check.Value)),
            "enabled"=>block!=null&&!l.Contains("shutdown"),
            "dns"=>config.Blocks.Where(x=>x.Header.StartsWith("ip name-server ")).SelectMany(x=>x.Header[15..].Split(' ')).Contains(check.Value),
            "access"=>block!=null&&(l.FirstOrDefault(x=>x.StartsWith("switchport mode "))??"switchport mode access")=="switchport mode access"
                &&(l.FirstOrDefault(x=>x.StartsWith("switchport access vlan "))??"switchport access vlan 1")=="switchport access vlan "+check.Value,
            "native"=>block!=null&&(l.FirstOrDefault(x=>x.StartsWith(config.Profile.NativePrefix))??config.Profile.NativePrefix+"1")==config.Profile.NativePrefix+check.Value,
            "routed"=>block!=null&&l.Contains("no switchport")&&!l.Any(x=>x.StartsWith("switchport")),
            "switched"=>block!=null&&!l.Contains("no switchport")&&!l.Any(x=>x.StartsWith("ip address ")),
            "trunk"=>block!=null&&l.Contains("switchport mode trunk")&&SameTrunk(),_=>false
        };
        bool SameTrunk()
        {
            // Compares effective allowed sets, so "1-3" matches lines that produce {1,2,3}. A
            // parse error gives false rather than throwing.
            try{return TrunkVlans(config.Profile,l).SetEquals(check.Value.Length==0?[]:VlanList(check.Value));}
            catch(ArgumentException){return false;}
        }
    }
    internal static SortedSet<int> TrunkVlans(DeviceProfile profile,IEnumerable<string> lines)
    {
        // With no allowed-vlan lines, IsMaipu profiles default to {1} and others to all of 1-4094.
        var result=profile.IsMaipu?new SortedSet<int>{1}:new SortedSet<int>(Enumerable.Range(1,4094));
        // Lines are replayed in order, each one editing the running set.
        foreach(var raw in lines.Where(l=>l.StartsWith("switchport trunk allowed vlan ")||l.StartsWith("no switchport trunk allowed vlan ")))
        {
            // 30 and 33 are the lengths of "switchport trunk allowed vlan " and the same with "no
            // " in front. With a non-IsMaipu profile, "… none" then "… add 10,20" gives {10,20},
            // while a bare list replaces the whole set.
            var delete=raw.StartsWith("no ");var value=raw[(delete?33:30)..];
            if(delete)
            {
                if(value=="all")result.Clear();
                else result.ExceptWith(VlanList(value));
            }
            else if(value=="all")result=new SortedSet<int>(Enumerable.Range(1,4094));
            else if(value=="none")result.Clear();
            else if(value.StartsWith("add "))result.UnionWith(VlanList(value[4..]));
            else if(value.StartsWith("remove "))result.ExceptWith(VlanList(value[7..]));
            else if(value.StartsWith("except ")){result=new SortedSet<int>(Enumerable.Range(1,4094));result.ExceptWith(VlanList(value[7..]));}
            else result=VlanList(value);
        }
        return result;
    }
    public static ChangePlan PortMode(RouterConfig c,string port,bool routed,bool confirmed)=>Make(c,"端口模式切换",d=>
    {
        Require(c.Profile.IsMaipu,"当前命令系统尚未适配端口模式切换。");Require(confirmed,"请确认清除该端口原有的 VLAN / IP 配置。");
        var p=Port(c,port);NoReferences(c,p);var l=Lines(p);
        // A port counts as routed if it has "no switchport" or any address line.
        var currentRouted=l.Contains("no switchport")||l.Any(x=>x.StartsWith("ip address "));
        Require(currentRouted!=routed,"端口已经处于所选模式。");
        // The existing lines must fit the whitelist for the current mode; the layer-2 path also
        // runs the reference scan.
        if(currentRouted)foreach(var x in l)Require(SimpleIpLine.IsMatch(x),"接口含其他业务配置："+RouterConfig.Redact(x));
        else L2(c,p,true);
        d.Interface(p.Header,[routed?"no switchport":"switchport"]);d.Checks.Add(new(p.Header,"",routed?"routed":"switched"));
        // The checks require description, speed, duplex and shutdown lines to survive the mode
        // switch.
        foreach(var x in l.Where(x=>x.StartsWith("description ")||x.StartsWith("speed ")||x.StartsWith("duplex ")||x=="shutdown"))d.Checks.Add(new(p.Header,x,"line"));
        d.Changes.Add(port+(routed?"：切换为三层，清除原 VLAN 配置。":"：切换为二层，清除原 IPv4 配置。"));
    });
    /// <summary>
    /// Collects one plan's commands, notes and checks. It reads config only to skip changes that
    /// are already in place.
    /// </summary>
    sealed class Draft(RouterConfig config)
    {
        public List<string> Commands { get; } = [];
        public List<string> Changes { get; } = [];
        public List<ConfigAssertion> Checks { get; } = [];
        public void Global(string command,bool remove=false)
        {
            // Skips when the block's presence already matches the goal: present when adding,
            // absent when removing.
            if((NetworkPlans.Block(config,command)!=null)==!remove)return;
            Commands.Add((remove?"no ":"")+command);Checks.Add(new(command,"",remove?"header-absent":"header"));
            Changes.Add((remove?"删除：":"设置：")+command);
        }
        public void Interface(string header,IEnumerable<string> commands)
        {
            // Nothing is written for an empty list, so callers can always call this. It adds no
            // change note; callers write their own.
            var values=commands.ToArray();if(values.Length==0)return;
            Commands.Add(header);Commands.AddRange(values);Commands.Add("exit");Checks.Add(new(header,"","header"));
        }
        public void Admin(string header,AdminState state,List<string> commands)
        {
            // IsDefined rejects integers cast to AdminState. Keep and an already-matching state
            // add nothing.
            Require(Enum.IsDefined(state),"无效的端口状态。");if(state==AdminState.Keep)return;
            if(NetworkPlans.Lines(NetworkPlans.Block(config,header)).Contains("shutdown")==(state==AdminState.Disable))return;
            commands.Add(state==AdminState.Disable?"shutdown":"no shutdown");Checks.Add(new(header,"shutdown",state==AdminState.Disable?"line":"line-absent"));
            Changes.Add(header+(state==AdminState.Disable?"：关闭":"：启用"));
        }
        public void Text(string header,string prefix,string value,List<string> commands)
        {
            if(value.Length==0)return;
            // An empty value means leave unchanged, and an identical existing line adds nothing.
            var line=prefix+value;if(NetworkPlans.Lines(NetworkPlans.Block(config,header)).Contains(line))return;
            commands.Add(line);Checks.Add(new(header,line,"line"));Changes.Add(header+"："+line);
        }
    }
}
