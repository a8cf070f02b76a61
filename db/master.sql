-- master database: companies, their account sets and database servers

create table if not exists `card` (
  `id` bigint unsigned not null auto_increment,
  `cardno` varchar(255) default '',
  `cardpass` varchar(255) default '',
  `chargecompanyid` bigint unsigned default 0,
  `chargeetypeid` bigint unsigned default 0,
  `chargeprofileid` bigint unsigned default 0,
  `chargetime` datetime null default null,
  `status` int default 0,
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `company` (
  `id` bigint unsigned not null,
  `address` varchar(255) default '',
  `agentid` bigint unsigned default 0,
  `contactor` varchar(255) default '',
  `email` varchar(255) default '',
  `eshopcount` int default 0,
  `invalidatedate` datetime null default null,
  `ipaddress` varchar(255) default '',
  `iplocation` varchar(255) default '',
  `ischarged` int default 0,
  `name` varchar(255) default '',
  `passwordapplytime` datetime null default null,
  `phone` varchar(255) default '',
  `qq` varchar(255) default '',
  `recommenderid` bigint unsigned default 0,
  `registerdate` datetime null default null,
  `remark` text null default '',
  `smsaccount` varchar(255) default '',
  `trade` varchar(255) default '',
  `usercount` int default 0,
  `validatedate` datetime null default null,
  `versionno` int default 0,
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `company_taobaoaccount` (
  `id` bigint unsigned not null,
  `companyid` bigint unsigned default 0,
  `taobaoaccount` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `companyserver` (
  `companyid` bigint unsigned default 0,
  `serverid` bigint unsigned default 0
) engine=InnoDB default charset=utf8mb4;

create table if not exists `productversion` (
  `id` bigint unsigned not null,
  `fullname` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `profile` (
  `id` bigint unsigned not null auto_increment,
  `companyid` bigint unsigned default 0,
  `databasename` varchar(255) default '',
  `enddate` datetime null default null,
  `name` varchar(255) default '',
  `prevprofileid` bigint unsigned default 0,
  `serverid` bigint unsigned default 0,
  `startdate` datetime null default null,
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `server` (
  `id` bigint unsigned not null auto_increment,
  `defaultdbname` varchar(255) default '',
  `hostaddress` varchar(255) default '',
  `isdefault` int default 0,
  `password` varchar(255) default '',
  `port` int default 3306,
  `username` varchar(255) default '',
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;

create table if not exists `stat` (
  `name` varchar(255) default '',
  `value` text null default ''
) engine=InnoDB default charset=utf8mb4;

create table if not exists `subscribe` (
  `id` bigint unsigned not null auto_increment,
  `addtime` datetime null default null,
  `gmtcreatedate` datetime null default null,
  `invalidatedate` datetime null default null,
  `oldversionno` int default 0,
  `status` int default 0,
  `subsctype` int default 0,
  `taobaoaccount` varchar(255) default '',
  `total` decimal(18,4) default 0,
  `validatedate` datetime null default null,
  `versionno` int default 0,
  primary key (`id`)
) engine=InnoDB default charset=utf8mb4;
