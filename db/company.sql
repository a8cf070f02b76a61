-- company (account set) database

create table if not exists `appraise` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `content` text null default '',
  `ifdefault` int default 0,
  `memo` text null default '',
  `sellerappraise` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `areatype` (
  `id` bigint unsigned not null,
  `profileid` bigint unsigned default 0,
  `comment` text null default '',
  `deleted` tinyint(1) default 0,
  `fullname` varchar(255) default '',
  `isstop` tinyint(1) default 0,
  `leveal` smallint default 0,
  `name` varchar(255) default '',
  `namepy` varchar(255) default '',
  `parid` bigint unsigned default 0,
  `partypeid` varchar(255) default '',
  `rowindex` int default 0,
  `soncount` int default 0,
  `sonnum` int default 0,
  `typeid` varchar(255) default '',
  `usercode` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `atype` (
  `id` bigint unsigned not null,
  `profileid` bigint unsigned default 0,
  `comment` text null default '',
  `deleted` tinyint(1) default 0,
  `fullname` varchar(255) default '',
  `isstop` tinyint(1) default 0,
  `leveal` smallint default 0,
  `name` varchar(255) default '',
  `namepy` varchar(255) default '',
  `parid` bigint unsigned default 0,
  `partypeid` varchar(255) default '',
  `rowindex` int default 0,
  `soncount` int default 0,
  `sonnum` int default 0,
  `sysrow` tinyint(1) default 0,
  `total` decimal(18,4) default 0,
  `total00` decimal(18,4) default 0,
  `ttl01` decimal(18,4) default 0,
  `ttl02` decimal(18,4) default 0,
  `ttl03` decimal(18,4) default 0,
  `ttl04` decimal(18,4) default 0,
  `ttl05` decimal(18,4) default 0,
  `ttl06` decimal(18,4) default 0,
  `ttl07` decimal(18,4) default 0,
  `ttl08` decimal(18,4) default 0,
  `ttl09` decimal(18,4) default 0,
  `ttl10` decimal(18,4) default 0,
  `ttl11` decimal(18,4) default 0,
  `ttl12` decimal(18,4) default 0,
  `typeid` varchar(255) default '',
  `usercode` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakdly` (
  `profileid` bigint unsigned default 0,
  `assdpprice` decimal(18,4) default 0,
  `assprice` decimal(18,4) default 0,
  `assqty` decimal(18,4) default 0,
  `asstpprice` decimal(18,4) default 0,
  `atypeid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `comment` text null default '',
  `costprice` decimal(18,4) default 0,
  `costtotal` decimal(18,4) default 0,
  `customerfreightfee` decimal(18,4) default 0,
  `date` date null default null,
  `deptid` bigint unsigned default 0,
  `discount` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `dpprice` decimal(18,4) default 0,
  `dptotal` decimal(18,4) default 0,
  `eshopid` bigint unsigned default 0,
  `eshoporderno` varchar(255) default '',
  `etypeid` bigint unsigned default 0,
  `invoicetag` int default 0,
  `invoicetotal` decimal(18,4) default 0,
  `ischecked` int default 0,
  `ktypeid` bigint unsigned default 0,
  `memo` text null default '',
  `ordercode` bigint unsigned default 0,
  `orderdlycode` bigint unsigned default 0,
  `period` int default 0,
  `price` decimal(18,4) default 0,
  `promovchcode` bigint unsigned default 0,
  `pstatus` int default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `redword` tinyint(1) default 0,
  `tax` decimal(18,4) default 0,
  `taxtotal` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `tpprice` decimal(18,4) default 0,
  `tptotal` decimal(18,4) default 0,
  `unit` int default 0,
  `unitrate` decimal(18,4) default 0,
  `usedtype` int default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0,
  `vipcardid` bigint unsigned default 0,
  `wldzgroup` varchar(255) default '',
  key IX_profileid_date (`profileid`,`date`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakdly_detail` (
  `profileid` bigint unsigned default 0,
  `assqty` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakdly_eshoporder_refund` (
  `profileid` bigint unsigned default 0,
  `backetypeid` bigint unsigned default 0,
  `backreason` int default 0,
  `comment` text null default '',
  `dlyorder` bigint unsigned default 0,
  `eshopid` bigint unsigned default 0,
  `eshoppfullname` varchar(255) default '',
  `price` decimal(18,4) default 0,
  `pstatus` int default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `unit` int default 0,
  `vchcode` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakdly_eshoporder_refund_detail` (
  `profileid` bigint unsigned default 0,
  `assqty` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakdly_eshoporder_send` (
  `profileid` bigint unsigned default 0,
  `assdpprice` decimal(18,4) default 0,
  `assprice` decimal(18,4) default 0,
  `assqty` decimal(18,4) default 0,
  `asstpprice` decimal(18,4) default 0,
  `buyermessage` text null default '',
  `comment` text null default '',
  `customerfreightfee` decimal(18,4) default 0,
  `date` date null default null,
  `discount` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `dpprice` decimal(18,4) default 0,
  `dptotal` decimal(18,4) default 0,
  `eshopid` bigint unsigned default 0,
  `eshoppfullname` varchar(255) default '',
  `etypeid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `mallfee` decimal(18,4) default 0,
  `memo` text null default '',
  `numiid` varchar(255) default '',
  `price` decimal(18,4) default 0,
  `pstatus` int default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `sellermemo` text null default '',
  `tax` decimal(18,4) default 0,
  `taxtotal` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `tpprice` decimal(18,4) default 0,
  `tptotal` decimal(18,4) default 0,
  `unit` int default 0,
  `unitrate` decimal(18,4) default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakdly_eshoporder_send_detail` (
  `profileid` bigint unsigned default 0,
  `assqty` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakdlyorder` (
  `profileid` bigint unsigned default 0,
  `assdpprice` decimal(18,4) default 0,
  `assprice` decimal(18,4) default 0,
  `assqty` decimal(18,4) default 0,
  `asstpprice` decimal(18,4) default 0,
  `btypeid` bigint unsigned default 0,
  `comment` text null default '',
  `date` date null default null,
  `discount` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `dpprice` decimal(18,4) default 0,
  `dptotal` decimal(18,4) default 0,
  `eshoporderno` varchar(255) default '',
  `etypeid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `price` decimal(18,4) default 0,
  `pstatus` int default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `tax` decimal(18,4) default 0,
  `taxtotal` decimal(18,4) default 0,
  `toqty` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `tpprice` decimal(18,4) default 0,
  `tptotal` decimal(18,4) default 0,
  `unit` int default 0,
  `unitrate` decimal(18,4) default 0,
  `usedtype` int default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakdlyorder_detail` (
  `profileid` bigint unsigned default 0,
  `assqty` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `toqty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `bakgathering` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `date` date null default null,
  `gatheringvchcode` bigint unsigned default 0,
  `paymenttype` int default 0,
  `total` decimal(18,4) default 0,
  `type` int default 0,
  `vchcode` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `baseinfo_forbid` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `etypeid` bigint unsigned default 0,
  `xtype` int default 0,
  `xtypeid` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `btype` (
  `id` bigint unsigned not null,
  `profileid` bigint unsigned default 0,
  `aptotal` decimal(18,4) default 0,
  `aptotal00` decimal(18,4) default 0,
  `area` varchar(255) default '',
  `areatypeid` bigint unsigned default 0,
  `artotal` decimal(18,4) default 0,
  `artotal00` decimal(18,4) default 0,
  `bankandacount` varchar(255) default '',
  `changeday` int default 0,
  `changerate` decimal(18,4) default 0,
  `comment` text null default '',
  `deleted` tinyint(1) default 0,
  `email` varchar(255) default '',
  `fax` varchar(255) default '',
  `fullname` varchar(255) default '',
  `isfreight` tinyint(1) default 0,
  `isstop` tinyint(1) default 0,
  `issys` tinyint(1) default 0,
  `jtotal00` decimal(18,4) default 0,
  `leveal` smallint default 0,
  `name` varchar(255) default '',
  `namepy` varchar(255) default '',
  `p_warnup` decimal(18,4) default 0,
  `parid` bigint unsigned default 0,
  `partypeid` varchar(255) default '',
  `person` varchar(255) default '',
  `phone` varchar(255) default '',
  `postcode` varchar(255) default '',
  `r_warnup` decimal(18,4) default 0,
  `rowindex` int default 0,
  `soncount` int default 0,
  `sonnum` int default 0,
  `taxnumber` varchar(255) default '',
  `telandaddress` varchar(255) default '',
  `typeid` varchar(255) default '',
  `usercode` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `buyer` (
  `profileid` bigint unsigned default 0,
  `account` varchar(255) default '',
  `address` varchar(255) default '',
  `birthday` date null default null,
  `buypower` int default 0,
  `buytimes` int default 0,
  `city` varchar(255) default '',
  `comment` text null default '',
  `communicatelevel` int default 0,
  `contactor` varchar(255) default '',
  `credit` decimal(18,4) default 0,
  `district` varchar(255) default '',
  `email` varchar(255) default '',
  `isblack` int default 0,
  `mobile` varchar(255) default '',
  `payaccount` varchar(255) default '',
  `phone` varchar(255) default '',
  `pricesense` int default 0,
  `province` varchar(255) default '',
  `qq` varchar(255) default '',
  `reputablycount` int default 0,
  `reputablypercent` decimal(18,4) default 0,
  `sex` varchar(255) default '',
  `wangwang` varchar(255) default '',
  `zipcode` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `commission` (
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `costtotal` decimal(18,4) default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `tax` decimal(18,4) default 0,
  `taxtotal` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `type` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `commission_detail` (
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `type` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `contactor` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `fullname` varchar(255) default '',
  `mobile` varchar(255) default '',
  `namepy` varchar(255) default '',
  `remark` text null default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `currentaccountpub` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `content` text null default '',
  `password` varchar(255) default '',
  `publishdate` datetime null default null,
  `readdate` datetime null default null,
  `title` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `department` (
  `id` bigint unsigned not null,
  `profileid` bigint unsigned default 0,
  `comment` text null default '',
  `deleted` tinyint(1) default 0,
  `fullname` varchar(255) default '',
  `isstop` tinyint(1) default 0,
  `leveal` smallint default 0,
  `name` varchar(255) default '',
  `namepy` varchar(255) default '',
  `parid` bigint unsigned default 0,
  `partypeid` varchar(255) default '',
  `rowindex` int default 0,
  `soncount` int default 0,
  `sonnum` int default 0,
  `typeid` varchar(255) default '',
  `usercode` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlya` (
  `profileid` bigint unsigned default 0,
  `atypeid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `comment` text null default '',
  `date` date null default null,
  `deptid` bigint unsigned default 0,
  `dlyorder` bigint unsigned default 0,
  `eshoporderno` varchar(255) default '',
  `etypeid` bigint unsigned default 0,
  `ischecked` int default 0,
  `ktypeid` bigint unsigned default 0,
  `period` int default 0,
  `redword` tinyint(1) default 0,
  `total` decimal(18,4) default 0,
  `usedtype` int default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0,
  `wldzgroup` varchar(255) default '',
  key IX_profileid_date (`profileid`,`date`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlybuy` (
  `profileid` bigint unsigned default 0,
  `assdpprice` decimal(18,4) default 0,
  `assprice` decimal(18,4) default 0,
  `assqty` decimal(18,4) default 0,
  `asstpprice` decimal(18,4) default 0,
  `atypeid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `comment` text null default '',
  `costprice` decimal(18,4) default 0,
  `costtotal` decimal(18,4) default 0,
  `customerfreightfee` decimal(18,4) default 0,
  `date` date null default null,
  `deptid` bigint unsigned default 0,
  `discount` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `dpprice` decimal(18,4) default 0,
  `dptotal` decimal(18,4) default 0,
  `eshopid` bigint unsigned default 0,
  `eshoporderno` varchar(255) default '',
  `etypeid` bigint unsigned default 0,
  `invoicetag` int default 0,
  `invoicetotal` decimal(18,4) default 0,
  `ischecked` int default 0,
  `ktypeid` bigint unsigned default 0,
  `memo` text null default '',
  `ordercode` bigint unsigned default 0,
  `orderdlycode` bigint unsigned default 0,
  `period` int default 0,
  `price` decimal(18,4) default 0,
  `promovchcode` bigint unsigned default 0,
  `pstatus` int default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `redword` tinyint(1) default 0,
  `tax` decimal(18,4) default 0,
  `taxtotal` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `tpprice` decimal(18,4) default 0,
  `tptotal` decimal(18,4) default 0,
  `unit` int default 0,
  `unitrate` decimal(18,4) default 0,
  `usedtype` int default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0,
  `vipcardid` bigint unsigned default 0,
  `wldzgroup` varchar(255) default '',
  key IX_profileid_date (`profileid`,`date`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlybuy_detail` (
  `profileid` bigint unsigned default 0,
  `assqty` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlyndx` (
  `profileid` bigint unsigned default 0,
  `billtype` int default 0,
  `btypeid` bigint unsigned default 0,
  `comment` text null default '',
  `createtype` int default 0,
  `customeraddress` varchar(255) default '',
  `customercity` varchar(255) default '',
  `customerdistrict` varchar(255) default '',
  `customerfreightfee` decimal(18,4) default 0,
  `customermobile` varchar(255) default '',
  `customerphone` varchar(255) default '',
  `customerprovince` varchar(255) default '',
  `customerreceiver` varchar(255) default '',
  `customershopaccount` varchar(255) default '',
  `customerzipcode` varchar(255) default '',
  `date` date null default null,
  `deliverytype` int default 0,
  `deptid` bigint unsigned default 0,
  `dlytype` int default 0,
  `draft` tinyint(1) default 0,
  `eshopid` bigint unsigned default 0,
  `etypeid` bigint unsigned default 0,
  `expressprinted` int default 0,
  `freightbillno` varchar(255) default '',
  `freightbtypeid` bigint unsigned default 0,
  `freightfee` decimal(18,4) default 0,
  `freightfee_remain` decimal(18,4) default 0,
  `freighttype` varchar(50) default '',
  `fromordercode` bigint unsigned default 0,
  `inputno` bigint unsigned default 0,
  `invoicetag` int default 0,
  `jremain` decimal(18,4) default 0,
  `jtotal` decimal(18,4) default 0,
  `ktypeid` bigint unsigned default 0,
  `ktypeid2` bigint unsigned default 0,
  `locked` tinyint(1) default 0,
  `lockedremark` text null default '',
  `mallfee` decimal(18,4) default 0,
  `number` varchar(255) default '',
  `period` int default 0,
  `postid` bigint unsigned default 0,
  `postno` varchar(255) default '',
  `redold` tinyint(1) default 0,
  `redword` tinyint(1) default 0,
  `senddate` datetime null default null,
  `sendetypeid` bigint unsigned default 0,
  `sendremark` text null default '',
  `sendstatus` int default 0,
  `summary` text null default '',
  `total` decimal(18,4) default 0,
  `type` int default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0,
  `vipcardid` bigint unsigned default 0,
  `vipdiscount` decimal(18,4) default 0,
  `weight` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlyndx_eshoporder_refund` (
  `profileid` bigint unsigned default 0,
  `backetypeid` bigint unsigned default 0,
  `backreason` int default 0,
  `backtype` int default 0,
  `comment` text null default '',
  `date` date null default null,
  `destbackvchcode` bigint unsigned default 0,
  `destlossvchcode` bigint unsigned default 0,
  `destsendvchcode` bigint unsigned default 0,
  `eshopid` bigint unsigned default 0,
  `etypeid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `mallfee` decimal(18,4) default 0,
  `number` varchar(255) default '',
  `postid` bigint unsigned default 0,
  `srcsendvchcode` bigint unsigned default 0,
  `summary` text null default '',
  `total` decimal(18,4) default 0,
  `vchcode` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlyndx_eshoporder_send` (
  `profileid` bigint unsigned default 0,
  `assignerid` bigint unsigned default 0,
  `assigngoodsdate` datetime null default null,
  `buyermessage` text null default '',
  `checkgoodsdate` datetime null default null,
  `checkgoodspersonid` bigint unsigned default 0,
  `comment` text null default '',
  `createdvchcode` bigint unsigned default 0,
  `createtime` datetime null default null,
  `createtype` int default 0,
  `customerfreightfee` decimal(18,4) default 0,
  `customershippingtype` varchar(255) default '',
  `customershopaccount` varchar(255) default '',
  `date` date null default null,
  `discarded` int default 0,
  `discardremark` text null default '',
  `eshopid` bigint unsigned default 0,
  `etypeid` bigint unsigned default 0,
  `expressprinted` int default 0,
  `freightbillno` varchar(255) default '',
  `freightbtypeid` bigint unsigned default 0,
  `freightfee` decimal(18,4) default 0,
  `freightfeesettled` tinyint(1) default 0,
  `freightfeesettledate` datetime null default null,
  `freightfeevchcode` bigint unsigned default 0,
  `freighttype` varchar(50) default '',
  `gatheringvchcode` bigint unsigned default 0,
  `hasmemo` tinyint(1) default 0,
  `iscod` int default 0,
  `ismerged` int default 0,
  `ismergesrc` tinyint(1) default 0,
  `ktypeid` bigint unsigned default 0,
  `lastauditerrormsg` text null default '',
  `locked` tinyint(1) default 0,
  `lockedremark` text null default '',
  `mallfee` decimal(18,4) default 0,
  `mergedvchcode` bigint unsigned default 0,
  `modifyeshopordersendstatus` int default 0,
  `number` varchar(255) default '',
  `postid` bigint unsigned default 0,
  `receiver` varchar(255) default '',
  `receiveraddress` varchar(255) default '',
  `receivercity` varchar(255) default '',
  `receiverdistrict` varchar(255) default '',
  `receivermobile` varchar(255) default '',
  `receiverphone` varchar(255) default '',
  `receiverprovince` varchar(255) default '',
  `receiverzipcode` varchar(255) default '',
  `sellerflag` int default 0,
  `sellermemo` text null default '',
  `sendbillprinted` int default 0,
  `senddate` datetime null default null,
  `sendetypeid` bigint unsigned default 0,
  `sendremark` text null default '',
  `sendstatus` int default 0,
  `sendtype` int default 0,
  `summary` text null default '',
  `total` decimal(18,4) default 0,
  `tradeid` varchar(255) default '',
  `tradestatus` int default 0,
  `vchcode` bigint unsigned default 0,
  `weight` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlyndxorder` (
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `comment` text null default '',
  `date` date null default null,
  `etypeid` bigint unsigned default 0,
  `inputno` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `number` varchar(255) default '',
  `orderover` tinyint(1) default 0,
  `summary` text null default '',
  `todate` date null default null,
  `total` decimal(18,4) default 0,
  `userover` tinyint(1) default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlyother` (
  `profileid` bigint unsigned default 0,
  `assdpprice` decimal(18,4) default 0,
  `assprice` decimal(18,4) default 0,
  `assqty` decimal(18,4) default 0,
  `asstpprice` decimal(18,4) default 0,
  `atypeid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `comment` text null default '',
  `costprice` decimal(18,4) default 0,
  `costtotal` decimal(18,4) default 0,
  `customerfreightfee` decimal(18,4) default 0,
  `date` date null default null,
  `deptid` bigint unsigned default 0,
  `discount` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `dpprice` decimal(18,4) default 0,
  `dptotal` decimal(18,4) default 0,
  `eshopid` bigint unsigned default 0,
  `eshoporderno` varchar(255) default '',
  `etypeid` bigint unsigned default 0,
  `invoicetag` int default 0,
  `invoicetotal` decimal(18,4) default 0,
  `ischecked` int default 0,
  `ktypeid` bigint unsigned default 0,
  `memo` text null default '',
  `ordercode` bigint unsigned default 0,
  `orderdlycode` bigint unsigned default 0,
  `period` int default 0,
  `price` decimal(18,4) default 0,
  `promovchcode` bigint unsigned default 0,
  `pstatus` int default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `redword` tinyint(1) default 0,
  `tax` decimal(18,4) default 0,
  `taxtotal` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `tpprice` decimal(18,4) default 0,
  `tptotal` decimal(18,4) default 0,
  `unit` int default 0,
  `unitrate` decimal(18,4) default 0,
  `usedtype` int default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0,
  `vipcardid` bigint unsigned default 0,
  `wldzgroup` varchar(255) default '',
  key IX_profileid_date (`profileid`,`date`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlyother_detail` (
  `profileid` bigint unsigned default 0,
  `assqty` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlysale` (
  `profileid` bigint unsigned default 0,
  `assdpprice` decimal(18,4) default 0,
  `assprice` decimal(18,4) default 0,
  `assqty` decimal(18,4) default 0,
  `asstpprice` decimal(18,4) default 0,
  `atypeid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `comment` text null default '',
  `costprice` decimal(18,4) default 0,
  `costtotal` decimal(18,4) default 0,
  `customerfreightfee` decimal(18,4) default 0,
  `date` date null default null,
  `deptid` bigint unsigned default 0,
  `discount` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `dpprice` decimal(18,4) default 0,
  `dptotal` decimal(18,4) default 0,
  `eshopid` bigint unsigned default 0,
  `eshoporderno` varchar(255) default '',
  `etypeid` bigint unsigned default 0,
  `invoicetag` int default 0,
  `invoicetotal` decimal(18,4) default 0,
  `ischecked` int default 0,
  `ktypeid` bigint unsigned default 0,
  `memo` text null default '',
  `ordercode` bigint unsigned default 0,
  `orderdlycode` bigint unsigned default 0,
  `period` int default 0,
  `price` decimal(18,4) default 0,
  `promovchcode` bigint unsigned default 0,
  `pstatus` int default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `redword` tinyint(1) default 0,
  `tax` decimal(18,4) default 0,
  `taxtotal` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `tpprice` decimal(18,4) default 0,
  `tptotal` decimal(18,4) default 0,
  `unit` int default 0,
  `unitrate` decimal(18,4) default 0,
  `usedtype` int default 0,
  `vchcode` bigint unsigned default 0,
  `vchtype` int default 0,
  `vipcardid` bigint unsigned default 0,
  `wldzgroup` varchar(255) default '',
  key IX_profileid_date (`profileid`,`date`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `dlysale_detail` (
  `profileid` bigint unsigned default 0,
  `assqty` decimal(18,4) default 0,
  `dlyorder` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `employee` (
  `id` bigint unsigned not null,
  `profileid` bigint unsigned default 0,
  `address` varchar(255) default '',
  `birthday` date null default null,
  `comment` text null default '',
  `deleted` tinyint(1) default 0,
  `department` varchar(255) default '',
  `deptid` bigint unsigned default 0,
  `email` varchar(255) default '',
  `fullname` varchar(255) default '',
  `incumbency` varchar(255) default '',
  `isstop` tinyint(1) default 0,
  `leveal` smallint default 0,
  `name` varchar(255) default '',
  `namepy` varchar(255) default '',
  `parid` bigint unsigned default 0,
  `partypeid` varchar(255) default '',
  `pay` varchar(255) default '',
  `rowindex` int default 0,
  `soncount` int default 0,
  `sonnum` int default 0,
  `tel` varchar(255) default '',
  `typeid` varchar(255) default '',
  `usercode` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `eshop` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `appkey` varchar(255) default '',
  `appsecret` varchar(255) default '',
  `comment` text null default '',
  `deleted` tinyint(1) default 0,
  `fullname` varchar(255) default '',
  `name` varchar(255) default '',
  `namepy` varchar(255) default '',
  `shopaccount` varchar(255) default '',
  `shopatypeid` bigint unsigned default 0,
  `shopbtypeid` bigint unsigned default 0,
  `shopfreightid` bigint unsigned default 0,
  `shopktypeid` bigint unsigned default 0,
  `shoptype` int default 0,
  `shoptypename` varchar(255) default '',
  `taobao_sessionkey` text null default '',
  `usercode` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `eshoporder_assignedstocks` (
  `profileid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `eshoporder_post` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `date` datetime null default null,
  `etypeid` bigint unsigned default 0,
  `summary` text null default '',
  `type` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `eshopordergatheringdly` (
  `profileid` bigint unsigned default 0,
  `vchcode` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `freightfee_config` (
  `profileid` bigint unsigned default 0,
  `addweight` decimal(18,4) default 0,
  `baseweight` decimal(18,4) default 0,
  `btypeid` bigint unsigned default 0,
  `feetype` int default 0,
  `keepprice` decimal(18,4) default 0,
  `keepprice_feerate` decimal(18,4) default 0,
  `keepprice_minfee` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `freightfee_configdetail` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `addweightfee` decimal(18,4) default 0,
  `areas` text null default '',
  `baseweightfee` decimal(18,4) default 0,
  `btypeid` bigint unsigned default 0,
  `formula` text null default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `gatheringdly` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `date` date null default null,
  `gatheringvchcode` bigint unsigned default 0,
  `paymenttype` int default 0,
  `total` decimal(18,4) default 0,
  `type` int default 0,
  `vchcode` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `goodsstocks` (
  `profileid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `price` decimal(18,4) default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `total` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `goodsstocks_detail` (
  `profileid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `goodswar` (
  `profileid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `warndown` decimal(18,4) default 0,
  `warnup` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `groupdetail` (
  `profileid` bigint unsigned default 0,
  `checked` tinyint(1) default 0,
  `etypeid` bigint unsigned default 0,
  `groupid` bigint unsigned default 0,
  `typeid` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `groupmain` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `etypeid` bigint unsigned default 0,
  `kind` varchar(50) default '',
  `name` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `inicommission` (
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `costtotal` decimal(18,4) default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `tax` decimal(18,4) default 0,
  `taxtotal` decimal(18,4) default 0,
  `total` decimal(18,4) default 0,
  `type` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `inicommission_detail` (
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `type` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `inigoodsstocks` (
  `profileid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `price` decimal(18,4) default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `total` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `inigoodsstocks_detail` (
  `profileid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `lendborrow00` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `price` decimal(18,4) default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `total` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `log` (
  `profileid` bigint unsigned default 0,
  `datetime` datetime null default null,
  `etypeid` bigint unsigned default 0,
  `ip` varchar(255) default '',
  `type` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `loginuser` (
  `profileid` bigint unsigned default 0,
  `bbsaccount` varchar(255) default '',
  `bbspassword` varchar(255) default '',
  `deleted` tinyint(1) default 0,
  `etypeid` bigint unsigned default 0,
  `expiredate` datetime null default null,
  `limit` text null default '0',
  `login_endtime` varchar(10) default '24:00',
  `login_starttime` varchar(10) default '00:00',
  `loginx_enddate` date null default null,
  `loginx_friday` tinyint(1) default 0,
  `loginx_monday` tinyint(1) default 0,
  `loginx_saturday` tinyint(1) default 0,
  `loginx_startdate` date null default null,
  `loginx_sunday` tinyint(1) default 0,
  `loginx_thursday` tinyint(1) default 0,
  `loginx_tuesday` tinyint(1) default 0,
  `loginx_wednesday` tinyint(1) default 0,
  `password` varchar(255) default '',
  `sysid` tinyint(1) default 0,
  `taobaoaccount` varchar(255) default '',
  `taobaologin` tinyint(1) default 0,
  `type` int default 0,
  `velmelixid` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `monthproc` (
  `profileid` bigint unsigned default 0,
  `enddate` datetime null default null,
  `monthname` int default 0,
  `ndxnum` int default 0,
  `period` int default 0,
  `startdate` datetime null default null
) engine=InnoDB default charset=utf8mb4;

create table if not exists `price` (
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `buydate` datetime null default null,
  `buydiscount` decimal(18,4) default 0,
  `costprice` decimal(18,4) default 0,
  `isprint` int default 0,
  `ptypeid` bigint unsigned default 0,
  `saledate` datetime null default null,
  `salediscount` decimal(18,4) default 0,
  `saleprice` decimal(18,4) default 0,
  `ucode` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `promodly` (
  `profileid` bigint unsigned default 0,
  `comment` text null default '',
  `dlyorder` bigint unsigned default 0,
  `promoprice` decimal(18,4) default 0,
  `ptypeid` bigint unsigned default 0,
  `ucode` int default 0,
  `vchcode` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `promondx` (
  `profileid` bigint unsigned default 0,
  `auditno` bigint unsigned default 0,
  `audittime` datetime null default null,
  `billdate` date null default null,
  `billname` varchar(255) default '',
  `btypeid` bigint unsigned default 0,
  `daypromo` int default 0,
  `etypeid` bigint unsigned default 0,
  `inputno` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `number` varchar(255) default '',
  `promocount` int default 0,
  `promocyc` int default 0,
  `promoenddate` date null default null,
  `promoendtime` time null default null,
  `promomode` int default 0,
  `promostartdate` date null default null,
  `promostarttime` time null default null,
  `status` int default 0,
  `stopno` bigint unsigned default 0,
  `stoptime` datetime null default null,
  `summary` text null default '',
  `unauditno` bigint unsigned default 0,
  `unaudittime` datetime null default null,
  `unstopno` bigint unsigned default 0,
  `unstoptime` datetime null default null,
  `vchcode` bigint unsigned default 0,
  `weekspromo` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `promoplan` (
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `ktypeid` bigint unsigned default 0,
  `promoenddate` date null default null,
  `promoendtime` time null default null,
  `promoplanid` bigint unsigned default 0,
  `promostartdate` date null default null,
  `promostarttime` time null default null,
  `status` int default 0,
  `vchcode` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype` (
  `id` bigint unsigned not null,
  `profileid` bigint unsigned default 0,
  `area` varchar(255) default '',
  `barcode` varchar(255) default '',
  `comment` text null default '',
  `createtype` int default 0,
  `deleted` tinyint(1) default 0,
  `feature1` varchar(255) default '',
  `feature2` varchar(255) default '',
  `feature3` varchar(255) default '',
  `fullname` varchar(255) default '',
  `isstop` tinyint(1) default 0,
  `leveal` smallint default 0,
  `minprice` decimal(18,4) default 0,
  `name` varchar(255) default '',
  `namepy` varchar(255) default '',
  `p_barcode` varchar(255) default '',
  `p_bartype` varchar(10) default '',
  `parid` bigint unsigned default 0,
  `partypeid` varchar(255) default '',
  `pic_url` text null default '',
  `preprice` decimal(18,4) default 0,
  `preprice2` decimal(18,4) default 0,
  `preprice3` decimal(18,4) default 0,
  `preprice4` decimal(18,4) default 0,
  `prop1_enabled` tinyint(1) default 0,
  `prop2_enabled` tinyint(1) default 0,
  `prop3_enabled` tinyint(1) default 0,
  `recprice` decimal(18,4) default 0,
  `recprice1` decimal(18,4) default 0,
  `recpricebase` decimal(18,4) default 0,
  `rowindex` int default 0,
  `soncount` int default 0,
  `sonnum` int default 0,
  `standard` varchar(255) default '',
  `supplyinfo` text null default '',
  `taobao_cid` bigint default 0,
  `technicalservicerate` decimal(18,4) default 0,
  `type` varchar(100) default '',
  `typeid` varchar(255) default '',
  `unit1` varchar(255) default '',
  `usercode` varchar(255) default '',
  `warndown` decimal(18,4) default 0,
  `warnup` decimal(18,4) default 0,
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_prop` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `enabled` tinyint(1) default 0,
  `taobao_shared` tinyint(1) default 0,
  `title` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_prop_taobaoprop` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `propid` bigint unsigned default 0,
  `taobao_pname` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_propvalue` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `barcode` varchar(255) default '',
  `name` varchar(255) default '',
  `propid` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `remark` text null default '',
  `rowindex` int default 0,
  `taobao_pid` varchar(255) default '',
  `taobao_vid` varchar(255) default '',
  `taobao_vname` varchar(255) default '',
  `usercode` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_ptypepropvalues` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `propid` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `value` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_relation` (
  `profileid` bigint unsigned default 0,
  `eshopid` bigint unsigned default 0,
  `have_qtyfactor` int default 0,
  `ptypeid` bigint unsigned default 0,
  `suiteid` bigint unsigned default 0,
  `taobao_activeskus` text null default '',
  `taobao_cid` bigint default 0,
  `taobao_cname` varchar(255) default '',
  `taobao_iid` varchar(255) default '',
  `taobao_pids` text null default '',
  `taobao_sellercid` varchar(255) default '',
  `taobao_sellercname` varchar(255) default '',
  `taobao_title` varchar(255) default '',
  `taobao_vids` text null default '',
  `ucode` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_sku` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `fullbarcode` varchar(100) null default null,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `unit` int default 0,
  `xcode` varchar(100) null default null,
  unique key ux_sku_barcode (profileid, fullbarcode),
  unique key ux_sku_xcode (profileid, xcode)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_suite` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `name` varchar(255) default '',
  `remark` text null default '',
  `taobao_cid` bigint default 0,
  `usercode` varchar(255) default '',
  `xcode` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_suitedetail` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `ismain` tinyint(1) default 0,
  `price` decimal(18,4) default 0,
  `prop1` bigint unsigned default 0,
  `prop2` bigint unsigned default 0,
  `prop3` bigint unsigned default 0,
  `pstatus` int default 0,
  `ptypeid` bigint unsigned default 0,
  `qty` decimal(18,4) default 0,
  `suiteid` bigint unsigned default 0,
  `ucode` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_taobaoclass` (
  `profileid` bigint unsigned default 0,
  `prop1_enabled` tinyint(1) default 0,
  `prop2_enabled` tinyint(1) default 0,
  `prop3_enabled` tinyint(1) default 0,
  `taobao_cid` bigint default 0,
  `taobao_cname` varchar(255) default '',
  `technicalservicerate` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `ptype_taobaovalue` (
  `profileid` bigint unsigned default 0,
  `propid` bigint unsigned default 0,
  `taobao_cid` bigint default 0,
  `taobao_pid` varchar(255) default '',
  `taobao_vid` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `stock` (
  `id` bigint unsigned not null,
  `profileid` bigint unsigned default 0,
  `address` varchar(255) default '',
  `city` varchar(255) default '',
  `comment` text null default '',
  `contactor` varchar(255) default '',
  `deleted` tinyint(1) default 0,
  `fullname` varchar(255) default '',
  `isstop` tinyint(1) default 0,
  `leveal` smallint default 0,
  `name` varchar(255) default '',
  `namepy` varchar(255) default '',
  `parid` bigint unsigned default 0,
  `partypeid` varchar(255) default '',
  `phone` varchar(255) default '',
  `province` varchar(255) default '',
  `rowindex` int default 0,
  `section` varchar(100) default '',
  `soncount` int default 0,
  `sonnum` int default 0,
  `typeid` varchar(255) default '',
  `usercode` varchar(255) default '',
  `zip` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `stockalarm` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `a_maxqty` decimal(18,4) default 0,
  `a_minqty` decimal(18,4) default 0,
  `enabled` tinyint(1) default 0,
  `ktypeid` bigint unsigned default 0,
  `memo` text null default '',
  `name` varchar(255) default '',
  `ptypeid` bigint unsigned default 0,
  `r_maxday` int default 0,
  `r_maxtype` int default 0,
  `r_minday` int default 0,
  `r_mintype` int default 0,
  `ruletype` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `syscon` (
  `profileid` bigint unsigned default 0,
  `name` varchar(255) default '',
  `number` int default 0,
  `order` int default 0,
  `stats` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `sysdata` (
  `profileid` bigint unsigned default 0,
  `subcomment` varchar(255) default '',
  `subname` varchar(255) default '',
  `subvalue` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `t_dealintegral` (
  `profileid` bigint unsigned default 0,
  `cardid` bigint unsigned default 0,
  `dealdate` datetime null default null,
  `dealid` bigint unsigned default 0,
  `dealintegral` decimal(18,4) default 0,
  `dealwhat` int default 0,
  `inputno` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `t_vipglyph` (
  `profileid` bigint unsigned default 0,
  `cardid` bigint unsigned default 0,
  `glyph` varchar(255) default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `unitprice` (
  `profileid` bigint unsigned default 0,
  `barcode` varchar(255) default '',
  `minprice` decimal(18,4) default 0,
  `preprice` decimal(18,4) default 0,
  `preprice2` decimal(18,4) default 0,
  `preprice3` decimal(18,4) default 0,
  `preprice4` decimal(18,4) default 0,
  `ptypeid` bigint unsigned default 0,
  `recprice` decimal(18,4) default 0,
  `recprice1` decimal(18,4) default 0,
  `ucode` int default 0,
  `uname` varchar(255) default '',
  `urate` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `vchlastunit` (
  `profileid` bigint unsigned default 0,
  `ptypeid` bigint unsigned default 0,
  `ucode` int default 0,
  `vchtype` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `vchtype` (
  `profileid` bigint unsigned default 0,
  `deleted` tinyint(1) default 0,
  `fullname` varchar(255) default '',
  `lastdate` varchar(20) default '',
  `leveal` smallint default 0,
  `name` varchar(255) default '',
  `numberhead` varchar(255) default '',
  `parid` bigint unsigned default 0,
  `snmax` int default 0,
  `sonnum` int default 0,
  `typeid` varchar(50) default '',
  `vchtype` int default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `vipcardautodiscounts` (
  `profileid` bigint unsigned default 0,
  `autoid` bigint unsigned default 0,
  `cardtypeid` bigint unsigned default 0,
  `comment` text null default '',
  `discountbegin` decimal(18,4) default 0,
  `discountend` decimal(18,4) default 0,
  `discountrate` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `vipcards` (
  `profileid` bigint unsigned default 0,
  `btypeid` bigint unsigned default 0,
  `cardid` bigint unsigned default 0,
  `cardno` varchar(255) default '',
  `cardstate` int default 0,
  `cardtypeid` bigint unsigned default 0,
  `comment` text null default '',
  `handoutdate` datetime null default null,
  `holderadd` varchar(255) default '',
  `holderid` varchar(255) default '',
  `holdername` varchar(255) default '',
  `holdertel` varchar(255) default '',
  `initotal` decimal(18,4) default 0,
  `lastdate` datetime null default null,
  `lastdiscounttotal` decimal(18,4) default 0,
  `lastrate` decimal(18,4) default 0,
  `lasttotal` decimal(18,4) default 0,
  `nowdiscounttotal` decimal(18,4) default 0,
  `nowrate` decimal(18,4) default 0,
  `nowtotal` decimal(18,4) default 0,
  `periodtotal` decimal(18,4) default 0,
  `usedcount` int default 0,
  `usedintegral` decimal(18,4) default 0,
  `validdate` datetime null default null
) engine=InnoDB default charset=utf8mb4;

create table if not exists `vipcardtypes` (
  `profileid` bigint unsigned default 0,
  `autodiscount` tinyint(1) default 0,
  `cardtypeid` bigint unsigned default 0,
  `cardtypename` varchar(255) default '',
  `discount` decimal(18,4) default 0,
  `extend` tinyint(1) default 0,
  `integral` tinyint(1) default 0,
  `integralaworke` varchar(255) default '',
  `integralqty` decimal(18,4) default 0,
  `limitcount` int default 0,
  `limitperiodtime` int default 0,
  `limittotal` decimal(18,4) default 0,
  `limituserbegin` varchar(255) default '',
  `limituserend` varchar(255) default '',
  `pertotal` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `wrapper` (
  `id` bigint unsigned default 0,
  `profileid` bigint unsigned default 0,
  `name` varchar(255) default '',
  `remark` text null default '',
  `weight` decimal(18,4) default 0
) engine=InnoDB default charset=utf8mb4;

-- assistant: columns and types the price tracking, year/month end, promotion and VIP card SQL needs
alter table `vipcardtypes` modify column `integralaworke` decimal(18,4) default 0;
alter table `monthproc` modify column `monthname` varchar(255) default '';
alter table `loginuser` add column if not exists `prevetypeid` bigint unsigned default 0;
alter table `t_vipglyph` modify column `glyph` mediumblob null;

-- online shop (eshop): a bill line keeps the seller's flag of its shop order
alter table `dlysale` add column if not exists `sellerflag` int default 0;
alter table `bakdly` add column if not exists `sellerflag` int default 0;

-- online shop (eshop): a back order's refund lines keep the prices and totals its return bill is made from
alter table `bakdly_eshoporder_refund` add column if not exists `tptotal` decimal(18,4) default 0,
  add column if not exists `dptotal` decimal(18,4) default 0, add column if not exists `tpprice` decimal(18,4) default 0,
  add column if not exists `dpprice` decimal(18,4) default 0, add column if not exists `taxtotal` decimal(18,4) default 0,
  add column if not exists `discount` decimal(18,4) default 0, add column if not exists `assqty` decimal(18,4) default 0,
  add column if not exists `unitrate` decimal(18,4) default 0, add column if not exists `tax` decimal(18,4) default 0,
  add column if not exists `assdpprice` decimal(18,4) default 0, add column if not exists `asstpprice` decimal(18,4) default 0,
  add column if not exists `assprice` decimal(18,4) default 0;

-- base information: the employee use check reads the employee of a refund line
alter table `bakdly_eshoporder_refund` add column if not exists `etypeid` bigint unsigned default 0;

-- online shop (eshop): a carrier's keep-price switch is a flag (FreightFeeConfig reads it as a signed byte)
alter table `freightfee_config` modify column `keepprice` tinyint default 0;

-- shop upgrade (EShop5UpgradeHelper): an opening consignment row keeps its production date and batch number,
-- and so does the consignment it becomes when the books are opened (IniOver copies inicommission into commission)
alter table `inicommission` add column if not exists `prodate` date null, add column if not exists `blockno` varchar(50) default '';
alter table `commission` add column if not exists `prodate` date null, add column if not exists `blockno` varchar(50) default '';
